/*
 * Gathers a description of the local machine and checks which hardware video encoders actually
 * work. Detect fills the init-only properties once from the registry, GlobalMemoryStatusEx and
 * EnumDisplayDevices, and Summary and IsModest are derived from those stored values. Encoder
 * checks go through Probe, which launches an FFmpeg build to encode a few synthetic frames.
 * TestHardwareEncodersAsync runs Probe for three encoders in parallel across a list of builds and
 * turns failures into user-facing notes. NvencApiVersion asks the NVENC library directly for its
 * highest supported API version.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ZenvaTec.Helpers;

namespace ZenvaTec.Services;

/// <summary>
/// Lo que el programa le puede decir al usuario sobre su máquina, a
/// propósito: saber con qué cuenta deja elegir codificadores y
/// conexión, y avisa cuando el equipo no da para emitir con
/// calidad. CPU, núcleos, RAM y placas de vídeo se leen solos
/// (registro y Win32, sin APIs ajenas); los codificadores por
/// hardware se comprueban con FFmpeg codificando unos fotogramas.
/// </summary>
public sealed class HardwareInfo
{
    /// <summary>
    /// Fills a MemoryStatus whose Length must already hold the struct size; returns false when the
    /// call fails.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// Walks display adapters by index and returns false once the index runs past the last one,
    /// which is what ends both loops below.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    /// <summary>
    /// Field order and widths follow the native memory status layout, so reordering or resizing
    /// them would corrupt the values read back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>
    /// The fixed Unicode buffers of 32 and 128 characters follow the native display device layout,
    /// and Size must hold the marshalled size before every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    /// <summary>
    /// Instances made this way keep the property defaults further down; Detect is what reads real
    /// values.
    /// </summary>
    public HardwareInfo()
    {
    }

    // Decide la primera placa NVIDIA (VEN_10DE) que aparece, por su
    // identificador de dispositivo.
    private static bool NvidiaWithoutFullHevc()
    {
        try
        {
            // Size is set again after each call so that the next call still receives the
            // marshalled size it expects.
            var dev = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            for (var i = 0u; EnumDisplayDevices(null, i, ref dev, 0); i++)
            {
                var id = dev.DeviceID ?? "";
                dev.Size = Marshal.SizeOf<DisplayDevice>();
                // The four hex digits after the 13-character "VEN_10DE&DEV_" prefix are parsed as
                // the device number; for example, "PCI\VEN_10DE&DEV_1C82&..." gives 0x1C82, which
                // is outside both ranges below, so the result is false.
                var p = id.IndexOf("VEN_10DE&DEV_", StringComparison.OrdinalIgnoreCase);

                if (p >= 0 &&
                    int.TryParse(id.AsSpan(p + 13, 4), System.Globalization.NumberStyles.HexNumber, null, out var device))
                    return device is < 0x1400 or (>= 0x17C0 and <= 0x17FF);
            }
        }
        catch
        {
        }

        // No NVIDIA adapter, an unparsable ID or any exception, including one from an ID too short
        // for four digits, all end here as false.
        return false;
    }

    // El registro guarda el nombre con el que Windows presenta la
    // CPU: "Intel(R) Core(TM) i7-10700T CPU @ 2.00GHz".
    private static string ReadCpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Runs of spaces are collapsed to one. A missing key, a blank value or a registry
            // error falls through to the generic name below.
            if (key?.GetValue("ProcessorNameString") is string cpu && !string.IsNullOrWhiteSpace(cpu))
                return string.Join(' ', cpu.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
        catch
        {
        }

        return "Procesador";
    }

    private static double ReadRamGb()
    {
        // TotalPhys is in bytes and is divided by 1024 three times, so 17,179,869,184 bytes gives
        // 16.0. A failed call yields 0, which makes IsModest true.
        var ms = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref ms)
            ? ms.TotalPhys / 1024.0 / 1024 / 1024
            : 0;
    }

    private static IReadOnlyList<string> ReadGpus()
    {
        var gpus = new List<string>();
        try
        {
            const int mirroringDriver = 0x8; // DISPLAY_DEVICE_MIRRORING_DRIVER

            var dev = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };

            for (uint i = 0; EnumDisplayDevices(null, i, ref dev, 0); i++)
            {
                // Sin drivers espejo: el Microsoft Basic Display y el
                // adaptador de la sesión remota quedan fuera.
                var name = dev.DeviceString?.Trim() ?? "";
                // Besides the mirroring flag, adapters are filtered by name text, and duplicate
                // names are skipped, so two outputs of the same card are listed once.
                if (name.Length > 0 &&
                    (dev.StateFlags & mirroringDriver) == 0 &&
                    !gpus.Contains(name) &&
                    !name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) &&
                    !name.Contains("Remote", StringComparison.OrdinalIgnoreCase))
                    gpus.Add(name);

                // Reset after each call for the same reason as in NvidiaWithoutFullHevc.
                dev.Size = Marshal.SizeOf<DisplayDevice>();
            }
        }
        catch
        {
        }

        return gpus;
    }

    public double RamGb { get; private init; }

    public bool HevcNotOnGpu { get; private init; }

    /// <summary>
    /// Four or fewer logical cores, or under 7.5 GB of RAM, counts as modest. For example, 8 cores
    /// with 7.9 GB is not modest, but 8 cores with 7.4 GB is.
    /// </summary>
    public bool IsModest => LogicalCores <= 4 || RamGb < 7.5;

    /// <summary>
    /// RAM is rounded to whole gigabytes, so 15.9 prints as 16. The GPU part is left out when no
    /// adapter was kept.
    /// </summary>
    public string Summary =>
        $"{CpuName} · {LogicalCores} núcleos · {RamGb:0} GB de RAM" +
        (Gpus.Count > 0 ? " · " + string.Join(", ", Gpus) : "");

    /// <summary>
    /// Values are read once here, so later hardware changes are not reflected in an existing
    /// instance.
    /// </summary>
    public static HardwareInfo Detect() =>
        new()
        {
            CpuName = ReadCpuName(),
            LogicalCores = Environment.ProcessorCount,
            RamGb = ReadRamGb(),
            Gpus = ReadGpus(),
            HevcNotOnGpu = NvidiaWithoutFullHevc()
        };

    /// <summary>
    /// Starts empty and is not filled by Detect.
    /// </summary>
    public List<string> HardwareEncoders { get; set; } = [];

    public static bool Works(string ffmpegPath, string codec, string pixFmt) =>
        Probe(ffmpegPath, codec, pixFmt).Works;

    public static (bool Works, string Reason) Probe(string ffmpegPath, string codec, string pixFmt)
    {
        try
        {
            // Encodes 5 frames of a black 1280x720, 30 fps synthetic source into FFmpeg's null
            // output. This exercises only the given encoder and pixel format and writes nothing to
            // disk.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffmpegPath,
                ArgumentList =
                {
                    "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=black:s=1280x720:r=30",
                    "-frames:v", "5", "-pix_fmt", pixFmt, "-c:v", codec, "-f", "null", "-"
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return (false, "no se pudo ejecutar");
            var err = p.StandardError.ReadToEnd();   // antes de WaitForExit para no bloquear
            // Success needs both an exit within 15 seconds and exit code 0. A timeout or a nonzero
            // code goes through Explain, whose null means there is no specific reason to report.
            return p.WaitForExit(15000) && p.ExitCode == 0
                ? (true, null)
                : (false, Explain(err));
        }
        catch (Exception ex)
        {
            // Covers a path that cannot be started; the exception message is kept inside the
            // reason.
            return (false, "no se pudo ejecutar (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Maps FFmpeg's error output to a short Spanish reason for the notes, and null means the
    /// failure produces no note. The driver-version check runs first, so its message wins when
    /// several patterns appear.
    /// </summary>
    private static string Explain(string errors)
    {
        // NVENC: lo dice con su cifra.
        var nv = System.Text.RegularExpressions.Regex.Match(
            errors, @"minimum required Nvidia driver for nvenc is ([\d.]+)");
        // For example, "...nvenc is 551.76" yields a reason that names 551.76.
        // TestHardwareEncodersAsync looks for the word "controlador" in this text to add the
        // driver advice.
        if (nv.Success)
            return "pide el controlador NVIDIA " + nv.Groups[1].Value + " o más nuevo";

        // Missing devices and unsupported sessions stay silent, unlike an encoder missing from the
        // build, which gets a reason.
        if (errors.Contains("No capable devices found") || errors.Contains("No NVENC capable devices"))
            return null;   // error genérico

        if (errors.Contains("MFX session") || errors.Contains("not supported"))
            return null;

        if (errors.Contains("Unknown encoder") || errors.Contains("Encoder not found"))
            return "no trae ese codificador";

        return null;
    }

    /// <summary>
    /// These defaults apply when an instance is created without Detect.
    /// </summary>
    public string CpuName { get; private init; } = "Procesador";

    public int LogicalCores { get; private init; } = Environment.ProcessorCount;

    public IReadOnlyList<string> Gpus { get; private init; } = [];

    /// <summary>
    /// Working lists the encoder keys that passed, FfmpegFor maps each of those keys to the path of
    /// the build that passed, and Notes holds user-facing explanations.
    /// </summary>
    public sealed record EncoderTest(
        List<string> Working,
        List<string> Notes,
        Dictionary<string, string> FfmpegFor);

    public static async Task<EncoderTest> TestHardwareEncodersAsync(
        IReadOnlyList<FfmpegBuild> builds)
    {
        // Un codificador por fabricante, los tres a la vez; cada uno se
        // queda con la primera build que lo hace funcionar.
        var tasks = (from c in new[]
            {
                ("nvenc", "h264_nvenc", "yuv420p"),
                ("qsv", "h264_qsv", "nv12"),
                ("amf", "h264_amf", "yuv420p"),
            }
            select Task.Run(() =>
            {
                // Each task owns its own notes list, so the parallel tasks share no mutable state.
                var notes = new List<string>();
                // Builds are tried in list order and the first success stops the search, so a
                // later build is probed only when every earlier one failed.
                foreach (var b in builds)
                {
                    var (ok, reason) = Probe(b.Path, c.Item2, c.Item3);
                    if (ok) return (c.Item1, (FfmpegBuild?)b, notes);
                    // Only failures that have a reason are recorded, in the form "<build name>
                    // <reason>".
                    if (reason is not null) notes.Add($"{b.Name} {reason}");
                }

                return (c.Item1, (FfmpegBuild?)null, notes);
            })).ToArray();
        var result = new EncoderTest([], [], []);
        // Task.WhenAll keeps task order, so results are handled as nvenc, qsv, amf no matter which
        // finished first.
        foreach (var (name, build, failed) in await Task.WhenAll(tasks))
        {
            var label = VideoEncoders.DisplayName(name);
            if (build is not null)
            {
                result.Working.Add(name);
                result.FfmpegFor[name] = build.Path;

                // A note is written only when the encoder needed a build other than the first.
                // This line is reached only after some build worked, so an empty build list never
                // indexes builds[0].
                if (build != builds[0])
                    result.Notes.Add($"{label}: funciona con {build.Name}" +
                                     (failed.Count > 0 ? "; " + string.Join("; ", failed) : "") + ".");
            }
            else if (failed.Count > 0)
            {
                // "controlador" comes from Explain's driver-version reason, and its presence adds
                // the advice to update the driver.
                result.Notes.Add(failed.Any(f => f.Contains("controlador"))
                    ? $"{label}: la placa está, pero {string.Join("; ", failed)}. Actualiza el controlador de la placa."
                    : $"{label}: {string.Join("; ", failed)}.");
            }
        }

        return result;
    }

    public static string? NvencApiVersion()
    {
        // Returns null when the library is absent or fails to load; Free below runs only after a
        // successful load.
        if (!NativeLibrary.TryLoad("nvEncodeAPI64.dll", out var module)) return null;
        try
        {
            if (!NativeLibrary.TryGetExport(module, "NvEncodeAPIGetMaxSupportedVersion", out var ptr))
                return null;
            var get = Marshal.GetDelegateForFunctionPointer<MaxSupportedVersion>(ptr);
            // A zero return means success. The packed value keeps the minor number in the low 4
            // bits and the major above them, so 0xC1 gives "12.1".
            return get(out var v) == 0 ? $"{v >> 4}.{v & 0xf}" : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every path after a successful load, including the early null return for a
            // missing export.
            NativeLibrary.Free(module);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MaxSupportedVersion(out uint version);
}
