/*
 * Exercises three failure paths with the real services and real ffmpeg processes. Logger wraps a
 * LoggingService and collects every written line, so each test can search the log for the message
 * its path should produce. The relay test feeds a StreamBus from a test-tone encoder and points a
 * DestinationRelay at a port with no listener. The settings test writes truncated JSON under
 * App.AppDataPath. The edges test gives TrackEdges an ffmpeg path that does not exist.
 */
using System.Diagnostics;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Streaming;

namespace ZenvaTec.Tests;

/// <summary>
/// What the jobs rest on when something is wrong: a destination that refuses, a corrupt settings
/// file, the configured FFmpeg missing. (A missing file in a playlist: PlaylistJobTests.)
/// </summary>
public sealed class ErrorPathTests
{
    private static (LoggingService Log, List<string> Lines) Logger()
    {
        var log = new LoggingService();
        var lines = new List<string>();
        // LogWritten can be raised from other threads, so the list is filled under a lock and
        // every read of it below takes the same lock.
        log.LogWritten += (_, l) => { lock (lines) lines.Add(l); };
        return (log, lines);
    }

    [Fact]
    public async Task ADestinationThatRefusesLeavesTheRelayRetryingWithTheReason()
    {
        var (log, _) = Logger();
        var profile = new StreamProfile { Type = "Radio", AudioOnly = true, AudioKbps = 64 };
        using var bus = new StreamBus(_ => { });
        // The profile's encoder feeds the bus, from a test tone instead of the engine.
        using var encoder = Process.Start(new ProcessStartInfo("ffmpeg",
            "-hide_banner -loglevel error -re -f lavfi -i sine=frequency=440 " + StreamArgs.AudioEncoder(profile, bus.IngestPort))
            { UseShellExecute = false, RedirectStandardInput = true })!;
        // Nobody listens on this port.
        var d = new StreamDestination { Kind = "ICECAST", Name = "Radio", Url = $"http://127.0.0.1:{ServiceTestKit.FreePort()}/radio", Key = "clave", AudioKbps = 64 };
        // The relay reads from the bus's output port and pushes to the destination, which cannot
        // be reached.
        var relay = new DestinationRelay(d, "ffmpeg", bus.OutPort, Path.GetTempPath(), log, isRadio: true);
        try
        {
            relay.Start();
            // Twenty seconds leaves time for the relay to start, fail to connect and settle in
            // Retrying with a reason in LastError and no LiveSince.
            await ServiceTestKit.Until(() => relay.State == RelayState.Retrying, TimeSpan.FromSeconds(20));
            Assert.False(string.IsNullOrEmpty(relay.LastError));
            Assert.Null(relay.LiveSince);
        }
        finally
        {
            // Stopping in finally ensures neither the relay nor the encoder process is left
            // running after a failed assertion. Once stopped, the relay must report Off.
            relay.Stop();
            try { encoder.Kill(); } catch { }
        }
        Assert.Equal(RelayState.Off, relay.State);
    }

    [Fact]
    public void ACorruptSettingsFileGivesTheDefaults_AndTheNextSaveKeepsItAsBak()
    {
        var (log, lines) = Logger();
        var storage = new StorageService(log);
        var path = Path.Combine(App.AppDataPath, "settings.json");
        // The JSON is cut off mid-object, so loading it must not keep the 7 it contains.
        const string corrupt = "{ \"SilenceSeconds\": 7, \"StationName\": ";
        Directory.CreateDirectory(App.AppDataPath);
        File.WriteAllText(path, corrupt);

        var settings = storage.LoadSettings();
        // 20 seconds and an empty station name are the defaults LoadSettings gives here.
        Assert.Equal((20, ""), (settings.SilenceSeconds, settings.StationName));
        lock (lines) Assert.Contains(lines, l => l.Contains("Error cargando preferencias (settings.json)"));

        settings.SilenceSeconds = 45;
        settings.StationName = "Radio Ñandú";
        storage.SaveSettings(settings);
        var back = new StorageService(log).LoadSettings();
        Assert.Equal((45, "Radio Ñandú"), (back.SilenceSeconds, back.StationName));
        // The next save keeps the corrupt text as settings.json.bak, unchanged, instead of
        // overwriting it.
        Assert.Equal(corrupt, File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void WithTheConfiguredFfmpegMissingTrackEdgesWarnsAndMeasuresNothing()
    {
        var (log, lines) = Logger();
        var track = Path.Combine(Directory.CreateTempSubdirectory("zt-ffmpeg-").FullName, "tema.wav");
        File.WriteAllBytes(track, [0]);
        // As the view model builds it, from the setting.
        var edges = new TrackEdges(() => FfmpegLocator.Resolve("/no/existe/ffmpeg"), log);

        // Prefetch measures in the background, so the test polls the log for the warning for up to
        // 20 seconds.
        edges.Prefetch(track);
        var sw = Stopwatch.StartNew();
        bool warned = false;
        while (!warned && sw.ElapsedMilliseconds < 20000)
        {
            lock (lines) warned = lines.Any(l => l.Contains("Bordes: no se pudo medir «tema.wav»"));
            Thread.Sleep(20);
        }
        Assert.True(warned);
        // A failed measurement leaves nothing stored for the track.
        Assert.Null(edges.TryGet(track));
        Directory.Delete(Path.GetDirectoryName(track)!, true);
    }
}
