using System.Diagnostics;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>
/// The playout services: track edges, proof of play, the silence watch, the random folder and an
/// AUX deck. Audio is made here by ffmpeg.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class PlayoutTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-playout-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static LoggingService Logger() => new LoggingService();

    private string Wav(string name, string filter, double seconds)
    {
        var path = Path.Combine(_dir, name);
        using var p = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i \"sine=frequency=440:sample_rate=44100:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}\" {filter} \"{path}\"")
            { RedirectStandardError = true })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    private static bool Wait(Func<bool> done, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    [Fact]
    public void TrackEdges_FindsTheSilenceAtBothEnds_AndTheDropBeforeTheEnd()
    {
        // One second of silence, two of tone, one of silence.
        var wav = Wav("edges.wav", "-af \"adelay=delays=1000:all=1,apad=pad_dur=1\"", 2);
        var edges = new TrackEdges(() => "ffmpeg", Logger());

        Assert.Null(edges.TryGet(wav));                      // never blocks: nothing measured yet
        edges.Prefetch(wav);
        Assert.True(Wait(() => edges.TryGet(wav) != null, 15000));
        var info = edges.TryGet(wav)!;

        Assert.InRange(info.LeadSilenceMs, 970, 1030);
        Assert.InRange(info.TrailSilenceMs, 970, 1030);
        // The tone (about -21 dBFS) falls below -30 dB for good one second before the end.
        Assert.InRange(info.DropBeforeEndMs(-30f) ?? 0, 970, 1030);
        // A level the track never reaches tells nothing.
        Assert.Null(info.DropBeforeEndMs(-3f));
    }

    [Fact]
    public void ProofOfPlay_CountsTheClientsFinishedSpots()
    {
        var start = new DateTime(2026, 3, 2, 10, 15, 0);
        var spot = new TransmissionLogEntry
        {
            Timestamp = start, Type = "Comercial", ItemName = "Cuña <Verano>", Client = "Tienda A&B",
            SpotCode = "TA-01", PlaylistName = "Tanda 10:15", Status = "Started",
        };
        spot.Finish(start.AddSeconds(29.6), 30);
        var cut = new TransmissionLogEntry { Timestamp = start.AddMinutes(1), Type = "Comercial", ItemName = "Cuña corta", Client = "Tienda A&B" };
        cut.Finish(start.AddMinutes(1).AddSeconds(10), 30);

        var html = ProofOfPlayReport.Html("Radio Test", "Tienda A&B", start.Date, start.Date, [cut, spot]);

        Assert.Contains("Total: 2 emisiones", html);
        Assert.Contains("Tienda A&amp;B", html);
        Assert.Contains("Cuña &lt;Verano&gt;", html);
        Assert.Contains("10:15:00", html);
        Assert.Contains("Interrumpida", html);
        // Oldest first.
        Assert.True(html.IndexOf("Verano", StringComparison.Ordinal) < html.IndexOf("Cuña corta", StringComparison.Ordinal));
    }

    [Fact]
    public void SilenceWatch_FiresAfterTheSilenceTime_NotBefore_AndOnlyWhileWatching()
    {
        var audio = new AudioMixer(() => 0, () => [], _ => 1f);
        bool watch = true;
        var fired = new List<(int Seconds, long AtMs)>();
        var sinceStart = Stopwatch.StartNew();
        var silence = new SilenceWatch(audio, () => watch) { LimitSeconds = 1 };
        silence.SilenceDetected += s => { lock (fired) fired.Add((s, sinceStart.ElapsedMilliseconds)); };
        silence.Start();

        Assert.True(Wait(() => silence.Watching, 15000));
        Assert.True(Wait(() => { lock (fired) return fired.Count > 0; }, 15000));
        // More ticks of the same silence: it fired once, and not before a second of silence.
        Assert.True(Wait(() => silence.SilentSeconds >= 2, 15000));
        lock (fired) Assert.Single(fired);
        Assert.True(fired[0].Seconds >= 1 && fired[0].AtMs >= 1000);

        watch = false;
        Assert.True(Wait(() => !silence.Watching && silence.SilentSeconds == 0, 15000));
    }

    [Fact]
    public void RandomFolder_RepeatsNothingUntilTheFolderIsUsedUp()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "azar", "sub")).Parent!.FullName;
        var files = new[] { Path.Combine(folder, "a.mp3"), Path.Combine(folder, "b.wav"), Path.Combine(folder, "sub", "c.mp3") };
        foreach (var f in files) File.WriteAllText(f, "");
        File.WriteAllText(Path.Combine(folder, "notas.txt"), "");

        Assert.Equal(3, RandomFolder.Files(folder).Count);
        var played = new List<string>();
        var round = Enumerable.Range(0, 3).Select(_ => RandomFolder.Pick(folder, played)!.Value).ToList();
        Assert.Equal(files.OrderBy(f => f), round.Select(r => r.File).OrderBy(f => f));
        Assert.Equal([1, 2, 3], round.Select(r => r.Position));
        Assert.All(round, r => Assert.Equal(3, r.Total));

        // Used up: a new round starts.
        var next = RandomFolder.Pick(folder, played)!.Value;
        Assert.Equal(1, next.Position);
        Assert.Equal([next.File], played);

        Assert.Null(RandomFolder.Pick(Path.Combine(_dir, "no-existe"), played));
        Assert.Empty(RandomFolder.Files(Path.Combine(_dir, "no-existe")));
    }

    [Fact]
    public void AuxPlayer_PlaysATwoItemListThroughTheEngineToTheEnd()
    {
        var one = Wav("uno.wav", "-t 0.6", 0.6);
        var two = Wav("dos.wav", "-t 0.6", 0.6);
        using var engine = new MixEngine(new VideoFormat(64, 36, 25));
        var log = Logger();
        var list = new PlaylistService(new MetadataService(log), log);
        list.AddFiles([one, two]);
        Assert.Equal(2, list.Items.Count);

        var player = new AuxPlayer(new AuxDefinition { Name = "AUX 1", Target = AuxTarget.Streaming }, engine, list, log, () => new CrossfadeProfile());
        Assert.Contains(player.Input, engine.Inputs);
        var songs = new List<string>();
        player.NowPlaying += (p, song) => { lock (songs) songs.Add(song); };

        player.PlayFromStart();
        Assert.Equal(AuxPlayState.Playing, player.State);
        Assert.True(Wait(() => player.State == AuxPlayState.Stopped, 15000));

        lock (songs) Assert.Equal(["uno", "dos"], songs);
        Assert.All(list.Items, i => Assert.Equal(PlaylistItemStatus.Played, i.Status));
        Assert.Null(player.Current);

        player.Dispose();
        Assert.DoesNotContain(player.Input, engine.Inputs);
    }
}
