using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>
/// The loudness scanner measuring real files, as MainViewModel joins it to the cache and to FFmpeg.
/// Two things of this machine are bridged here: Debian's ffmpeg 5.1 takes ebur128's framelog as a
/// number (quiet is -8), so the scanner's ffmpeg is a script that passes every argument on with that
/// one word changed; and Linux has no kernel32!GetSystemTimes, so a one-line C function built here
/// answers FALSE for it (the scanner reads an unknown load as 0 %).
/// </summary>
public sealed class LoudnessScannerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-sonoridad-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return err;
    }

    private string Tone(string name, string volume)
    {
        var path = Path.Combine(_dir, name);
        Run("ffmpeg", $"-v error -y -f lavfi -i \"sine=frequency=1000:duration=5\" -af volume={volume} -ac 2 \"{path}\"");
        return path;
    }

    private void StandInForGetSystemTimes()
    {
        var c = Path.Combine(_dir, "k32.c");
        var so = Path.Combine(_dir, "libk32.so");
        File.WriteAllText(c, "int GetSystemTimes(void *idle, void *kernel, void *user) { return 0; }\n");
        Run("cc", $"-shared -fPIC -o \"{so}\" \"{c}\"");
        NativeLibrary.SetDllImportResolver(typeof(LoudnessScanner).Assembly,
            (name, _, _) => name == "kernel32.dll" ? NativeLibrary.Load(so) : IntPtr.Zero);
    }

    [Fact]
    public void MeasuresTwoFilesTwentyDecibelsApartAsTwentyLU()
    {
        StandInForGetSystemTimes();
        var ffmpeg = Path.Combine(_dir, "ffmpeg");
        File.WriteAllText(ffmpeg, "#!/bin/bash\nexec ffmpeg \"${@//framelog=quiet/framelog=-8}\"\n");
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var loud = Tone("fuerte.wav", "0dB");
        var soft = Tone("suave.wav", "-20dB");
        var log = new LoggingService();
        using var cache = new LoudnessCache(new StorageService(log));
        using var scanner = new LoudnessScanner(cache, () => ffmpeg, log) { Enabled = true };
        var measured = new List<string>();
        scanner.Measured += p => { lock (measured) measured.Add(p); };

        scanner.SetPlan([new LoudnessScanner.Job(loud, 5), new LoudnessScanner.Job(soft, 5)]);
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 60000) { lock (measured) if (measured.Count >= 2) break; Thread.Sleep(50); }

        lock (measured) Assert.Equal([loud, soft], measured);
        var (a, b) = (cache.Get(loud)!, cache.Get(soft)!);
        Assert.False(a.Partial || b.Partial);
        Assert.InRange(a.I!.Value - b.I!.Value, 19.5, 20.5);
        Assert.InRange(a.TP!.Value - b.TP!.Value, 19.5, 20.5);
    }
}
