using System.Runtime.InteropServices;

namespace ZenvaTec.Engine.Output;

/// <summary>
/// Loader and bindings to the part of the NDI SDK that ZENVATEC uses in-process. The runtime is loaded with
/// <see cref="NativeLibrary"/>: NDI is an optional dependency and ZENVATEC has to run without it — the missing
/// module is reported to the operator instead of failing for the rest.
/// </summary>
internal static partial class NdiRuntime
{
    // The 64-bit runtime library, installed by the NDI 5 and NDI 6 runtimes alike.
    public const string DllName = "Processing.NDI.Lib.x64.dll";

    // The free redistributable
    public const string DownloadUrl = "https://ndi.link/NDIRedistV6";

    // --- Constants of the SDK --------------------------------------------------------------------------------

    // NDIlib_send_timecode_synthesize is LLONG_MAX, and must not be confused with 0
    public const long TimecodeSynthesize = long.MaxValue;

    public const int FourCcNv12 = 0x3231564E;      // NDIlib_FourCC_type_NV12 — already laid out as the engine's frames
    public const int ColorUyvyBgra = 1;             // NDIlib_recv_color_format_UYVY_BGRA
    public const int BandwidthLowest = 0;           // NDIlib_recv_bandwidth_lowest
    public const int BandwidthHighest = 100;        // NDIlib_recv_bandwidth_highest

    public const int FrameNone = 0;
    public const int FrameVideo = 1;
    public const int FrameAudio = 2;
    public const int FrameMetadata = 3;
    public const int FrameError = 4;
    public const int FrameStatusChange = 100;       // not a frame: a change in the connection status

    public const int FrameInterleaved = 0;          // NDIlib_frame_format_type_interleaved

    public const int FourCcUyvy = 0x59565955;       // NDIlib_FourCC_type_UYVY
    public const int FourCcUyva = 0x41565955;       // NDIlib_FourCC_type_UYVA: UYVY with alpha

    public const int FourCcBgra = 0x41524742;       // NDIlib_FourCC_type_BGRA
    public const int FourCcBgrx = 0x58524742;       // NDIlib_FourCC_type_BGRX
    public const int FourCcI420 = 0x30323449;       // NDIlib_FourCC_type_I420 (4:2:0 planar)
    public const int FrameProgressive = 1;          // NDIlib_frame_format_type_progressive

    public const int FourCcFltp = 0x70544C46;       // NDIlib_FourCC_type_FLTp: the SDK's planar audio

    private static bool _tried;
    private static int _users;
    private static IntPtr _library;

    private static readonly object Sync = new();

    public static string? Problem { get; private set; }
    public static string? LoadedFrom { get; private set; }

    /// <summary>Whether the loaded runtime also offers the receiving side.</summary>
    public static bool CanReceive { get; private set; }

    /// <summary>
    /// Order matters: the layout check runs first, so a size mismatch never loads any library. Then
    /// come the candidate folders in order, and the system search path last.
    /// </summary>
    private static void Load()
    {
        var layout = LayoutProblem();
        if (layout is not null)
        {
            // This text does not start with "Falta", so NdiOutput reports Failed, not
            // NoRuntime.
            Problem = layout;
            EngineLog.Error("NDI: " + layout + "; NDI queda apagado (entrada y salida)", null);
            return;
        }

        foreach (var dir in Candidates())
        {
            var path = Path.Combine(dir, DllName);
            // A folder without the file, or a file that fails to load, moves silently on to the
            // next candidate.
            if (!File.Exists(path) || !NativeLibrary.TryLoad(path, out var handle)) continue;

            if (!Bind(handle))
            {
                // Freed so a rejected library is not kept loaded while the next one is tried.
                NativeLibrary.Free(handle);
                EngineLog.Warn("NDI: " + path + " no tiene las funciones esperadas (versión muy vieja); se busca otra");
                continue;
            }

            _library = handle;
            LoadedFrom = dir;
            Problem = null;
            EngineLog.Info("NDI: runtime cargado desde " + dir);
            return;
        }

        // Last resort: whatever the system search path finds
        if (NativeLibrary.TryLoad(DllName, out var fromPath) && Bind(fromPath))
        {
            _library = fromPath;
            LoadedFrom = "PATH";
            EngineLog.Info("NDI: runtime cargado desde el PATH");
            return;
        }

        Problem = "Falta NDI Runtime";
        EngineLog.Warn($"NDI: Falta NDI Runtime ({DllName} no está instalado). Se instala gratis desde {DownloadUrl}");
    }

    // The folders the NDI installers declare in the environment first, then their default install locations
    private static IEnumerable<string> Candidates()
    {
        // V6 is asked before V5, so a machine with both prefers 6; unset or empty variables are
        // skipped.
        foreach (var variable in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5" })
        {
            var dir = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(dir)) yield return dir;
        }

        // Default folders are yielded whether or not they exist; File.Exists in Load filters them.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(programFiles, "NDI", "NDI 6 Runtime", "v6");
        yield return Path.Combine(programFiles, "NDI", "NDI 5 Runtime", "v5");
        yield return Path.Combine(programFiles, "NDI", "NDI 6 Tools", "Runtime");
        yield return Path.Combine(programFiles, "NDI", "NDI 5 Tools", "Runtime");
    }

    /// <summary>Checks that the structures below match the SDK's 64-bit layout; null when they do.</summary>
    public static unsafe string? LayoutProblem()
    {
        // The sizes checked below assume 8-byte pointers.
        if (!Environment.Is64BitProcess)
            return "ZenvaTec corre en 32 bits y el runtime de NDI que se busca es el de 64";

        // VideoFrameV2: seven 4-byte fields take 28 bytes, padded to 32 for Timecode. Data sits at
        // 40, the stride at 48, padding leads to Metadata at 56 and Timestamp at 64, for 72 in
        // total. AudioFrameV2: 12 bytes, padded to 16 for Timecode, total 56.
        if (sizeof(SendCreate) != 24 || sizeof(VideoFrameV2) != 72 || sizeof(AudioFrameV2) != 56
            || Marshal.OffsetOf<VideoFrameV2>("Timecode") != 32 || Marshal.OffsetOf<AudioFrameV2>("Timecode") != 16
            || ReceiveLayoutProblem())
            return "estructuras de NDI con tamaño inesperado";

        return null;
    }

    private static unsafe bool ReceiveLayoutProblem()
    {
        // AudioFrameV3: Timecode at 16, FourCc at 24, padded to 32 for Data, total 64.
        // RecvCreateV3: two pointers, two ints and a byte reach 25 bytes, padded to 32 for
        // ReceiverName, total 40.
        return sizeof(FindCreate) != 24 || sizeof(Source) != 16 || sizeof(RecvCreateV3) != 40
               || sizeof(AudioFrameV3) != 64 || sizeof(Tally) != 2
               || Marshal.OffsetOf<RecvCreateV3>("ReceiverName") != 32
               || Marshal.OffsetOf<AudioFrameV3>("FourCc") != 24
               || Marshal.OffsetOf<AudioFrameV3>("Data") != 32;
    }

    // --- Structures (field names are looked up by LayoutProblem) ---------------------------------------------

    public struct AudioFrameV2
    {
        public int SampleRate;
        public int Channels;
        public int Samples;
        /// <summary>
        /// Field order and names must stay as they are. LayoutProblem checks sizes and looks
        /// offsets up by name, and an unknown name makes Marshal.OffsetOf throw.
        /// </summary>
        public long Timecode;
        public IntPtr Data;
        public int ChannelStrideInBytes;
        public IntPtr Metadata;
        public long Timestamp;
    }

    public struct AudioFrameV3
    {
        public int SampleRate;
        public int Channels;
        public int Samples;
        public long Timecode;
        public int FourCc;
        public IntPtr Data;
        public int ChannelStrideInBytes;
        public IntPtr Metadata;
        public long Timestamp;
    }

    /// <summary>
    /// One byte plus padding to 8, then two pointers: 24 bytes.
    /// </summary>
    public struct FindCreate
    {
        public byte ShowLocalSources;
        public IntPtr Groups;
        public IntPtr ExtraIps;
    }

    public struct RecvCreateV3
    {
        public IntPtr SourceName;
        public IntPtr SourceUrl;
        public int ColorFormat;
        public int Bandwidth;
        public byte AllowVideoFields;
        public IntPtr ReceiverName;
    }

    /// <summary>
    /// Two pointers plus two bytes, padded to 24.
    /// </summary>
    public struct SendCreate
    {
        public IntPtr Name;
        public IntPtr Groups;
        public byte ClockVideo;
        public byte ClockAudio;
    }

    public struct Source
    {
        public IntPtr Name;
        public IntPtr Url;
    }

    /// <summary>
    /// Two one-byte flags: sizeof is 2.
    /// </summary>
    public struct Tally
    {
        public byte OnProgram;
        public byte OnPreview;
    }

    public struct VideoFrameV2
    {
        public int XRes;
        public int YRes;
        public int FourCc;
        public int FrameRateN;
        public int FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        public long Timecode;
        public IntPtr Data;
        public int LineStrideInBytes;
        public IntPtr Metadata;
        public long Timestamp;
    }
}
