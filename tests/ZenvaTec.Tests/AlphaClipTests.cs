/*
 * Builds small clips with the ffmpeg executable in a temporary folder per test instance, then
 * checks three things: what AlphaClipProbe reports for width, height, frame rate, duration, alpha
 * and decoder; that MixEngine gives a clip with UseAlpha and real alpha to AlphaClipSource and
 * everything else to VlcInputSource; and that a clip without Loop ends again after Start. The
 * tests start "ffmpeg" by name, so it has to be found on the PATH.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Tests;

/// <summary>Clips made here by ffmpeg: with alpha (QuickTime RLE, VP9 WebM) and without (H.264 MP4).</summary>
[Collection(EngineCollection.Name)]
public sealed class AlphaClipTests : IDisposable
{
    /// <summary>
    /// The engine frame is 160x90, so the 64x48 clip, which is 4:3, is fitted into it as 120x90 (90
    /// × 4 / 3 = 120).
    /// </summary>
    private static readonly VideoFormat Format = new(160, 90, 25);
    private readonly string _dir = Directory.CreateTempSubdirectory("zenvatec-clips-").FullName;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test's clips are deleted with their
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>64x48, 2 s at 25 fps, the left half transparent.</summary>
    private string AlphaMov() => Make("alpha.mov",
        "-f lavfi -i \"testsrc=size=64x48:rate=25,format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='if(lt(X,32),0,255)'\" -t 2 -c:v qtrle");

    /// <summary>
    /// Uses yuv420p and no alpha, so the probe must report false and VLC delivers NV12.
    /// </summary>
    private string PlainMp4() => Make("plain.mp4", "-f lavfi -i testsrc=size=96x64:rate=30 -t 1 -c:v libx264 -pix_fmt yuv420p");

    private string Make(string name, string args)
    {
        var path = Path.Combine(_dir, name);
        // With -y, a second call for the same name overwrites the file, as when PlainMp4 runs
        // twice in one test; -v error limits stderr to errors, which become the assertion message.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y {args} \"{path}\"") { RedirectStandardError = true })!;
        // Reading stderr to the end before WaitForExit keeps a full pipe from blocking ffmpeg.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    /// <summary>
    /// Polls every 20 ms and fails after 8 seconds with a message naming what never arrived.
    /// </summary>
    private static void WaitFor(Func<bool> done, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 8000, "no llegó: " + what);
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void ProbeReadsAlphaSizeFpsAndDurationAndRefusesWhatIsNotMedia()
    {
        var mov = AlphaClipProbe.Probe("ffmpeg", AlphaMov());
        Assert.Equal(new AlphaClipInfo(64, 48, 25, 2, true, null), mov);

        var mp4 = AlphaClipProbe.Probe("ffmpeg", PlainMp4());
        Assert.Equal(new AlphaClipInfo(96, 64, 30, 1, false, null), mp4);

        // VP9 keeps alpha aside (alpha_mode): only libvpx decodes it.
        var webm = AlphaClipProbe.Probe("ffmpeg", Make("alpha.webm", "-f lavfi -i testsrc=size=64x48:rate=25,format=yuva420p -t 1 -c:v libvpx-vp9"));
        Assert.Equal(new AlphaClipInfo(64, 48, 25, 1, true, "libvpx-vp9"), webm);

        var text = Path.Combine(_dir, "notes.mov");
        File.WriteAllText(text, "no es un video");
        // A text file with a video extension gives null, and so does an ffmpeg path that does not
        // exist, without throwing.
        Assert.Null(AlphaClipProbe.Probe("ffmpeg", text));
        Assert.Null(AlphaClipProbe.Probe(Path.Combine(_dir, "no-ffmpeg"), PlainMp4()));
    }

    [Fact]
    public void EngineSendsTheAlphaClipToFfmpegAndTheRestToVlcAtTheirOwnSize()
    {
        var mov = AlphaMov();
        var mp4 = PlainMp4();
        using var engine = new MixEngine(Format) { FfmpegPath = "ffmpeg" };

        // The clip is Live as soon as AddInput returns, and has no audio because the lavfi source
        // has none.
        var clip = Assert.IsType<AlphaClipSource>(engine.AddInput(new InputDefinition { Kind = InputKind.Video, Name = "logo", Source = mov, UseAlpha = true }));
        Assert.Equal(InputState.Live, clip.State);
        Assert.True(clip.HasAlpha);
        Assert.False(clip.HasAudio);
        Assert.Equal((64, 48), clip.ClipSize);
        using (var frame = new FrameBuffer(64, 48))
        {
            WaitFor(() => clip.TryCopyFrame(frame), "cuadro del clip con alfa");
            // Premultiplied BGRA: the left half is fully transparent, the right half opaque.
            var px = MemoryMarshal.Cast<byte, uint>(frame.AsSpan());
            // Index 10 × 64 + 5 is row 10, column 5, inside the transparent half (X < 32), so
            // premultiplied all four bytes are zero; column 50 is opaque, and the top byte of the
            // little-endian uint is alpha.
            Assert.Equal(0u, px[10 * 64 + 5]);
            Assert.Equal(0xFFu, px[10 * 64 + 50] >> 24);
        }

        // Without UseAlpha, or in a container without alpha, the clip is played by VLC.
        var plain = Assert.IsType<VlcInputSource>(engine.AddInput(new InputDefinition { Kind = InputKind.Video, Name = "plano", Source = mp4, UseAlpha = true }));
        var rgb = Assert.IsType<VlcInputSource>(engine.AddInput(new InputDefinition { Kind = InputKind.Video, Name = "rgb", Source = mov }));
        // The target is sized to the 160x90 format, which is large enough for both the 96x64 NV12
        // frame and the 120x90 BGRA frame.
        using var target = new FrameBuffer(Format);
        // 4:2:0 comes as NV12 at the clip's own size; RGB comes as BGRA fitted to the engine's 160x90.
        WaitFor(() => plain.SourceSize == (96, 64) && plain.TryCopyFrame(target), "cuadro NV12 de VLC a 96x64");
        WaitFor(() => rgb.SourceSize == (120, 90) && rgb.TryCopyFrame(target), "cuadro BGRA de VLC a 120x90");
    }

    [Fact]
    public void AOneShotClipEndsAgainWhenStartedAfterItsEnd()
    {
        using var engine = new MixEngine(Format) { FfmpegPath = "ffmpeg" };
        var clip = Assert.IsType<AlphaClipSource>(engine.AddInput(new InputDefinition { Kind = InputKind.Video, Name = "uno", Source = AlphaMov(), UseAlpha = true, Loop = false }));
        WaitFor(() => clip.State == InputState.Ended, "fin de la primera pasada");
        // The second pass plays from memory and ends as well.
        clip.Start();
        // Start makes the ended clip Live again at once.
        Assert.Equal(InputState.Live, clip.State);
        WaitFor(() => clip.State == InputState.Ended, "fin de la pasada desde la memoria");
    }
}
