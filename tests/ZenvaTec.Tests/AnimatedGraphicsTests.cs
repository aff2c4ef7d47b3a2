/*
 * Tests that AnimatedGraphics draws a clip with alpha onto a MixEngine's program output and
 * removes it again. Each test instance builds a 160×90, 25 fps engine whose program is a solid red
 * colour input. The tests read single program pixels through ProgramOutput.TryCopyFrame and poll
 * with WaitFor until the expected colour appears, because the video loop renders on its own
 * schedule. An external ffmpeg makes the clips on the spot in a per-instance temporary folder,
 * which Dispose deletes after clearing the graphics and disposing the engine.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;
using ZenvaTec.Services;

namespace ZenvaTec.Tests;

/// <summary>Moving graphics: clips with alpha made here by ffmpeg, drawn on a MixEngine's program.</summary>
[Collection(EngineCollection.Name)]
public sealed class AnimatedGraphicsTests : IDisposable
{
    private static readonly VideoFormat Format = new(160, 90, 25);
    /// <summary>
    /// One LibVLC instance serves every test in the class and is created on first use.
    /// </summary>
    private static readonly Lazy<LibVLCSharp.Shared.LibVLC> Vlc = new(() => new LibVLCSharp.Shared.LibVLC("--quiet"));
    /// <summary>
    /// Packed the way Pixel reads a BGRA frame: alpha in the top byte, red next, blue in the lowest
    /// byte, which is the layout IsBlue also tests.
    /// </summary>
    private const uint Red = 0xFFFF0000;
    private readonly string _dir = Directory.CreateTempSubdirectory("zt-animated-").FullName;
    private readonly MixEngine _engine = new(Format, Vlc.Value) { FfmpegPath = "ffmpeg" };
    private readonly AnimatedGraphics _graphics;

    public AnimatedGraphicsTests()
    {
        // The program shows plain red before any graphic is drawn, so every pixel check has a
        // known background.
        _engine.Video.SetProgram(_engine.AddInput(new InputDefinition { Kind = InputKind.Color, Color = "#ff0000" }));
        _engine.Video.Start();
        _graphics = new AnimatedGraphics(_engine, new LoggingService());
    }

    public void Dispose()
    {
        // The graphics are cleared while the engine still exists, and only then is the engine
        // disposed; a temporary folder that cannot be deleted is ignored.
        _graphics.Clear();
        _engine.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>A blue 64x36 QuickTime RLE clip with an alpha plane.</summary>
    private string BlueClip(double seconds)
    {
        var path = Path.Combine(_dir, $"azul{seconds}.mov");
        // The invariant culture writes a value like 0.6 with a dot whatever the machine's locale,
        // so ffmpeg reads the duration as given.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i color=c=blue:size=64x36:rate=25 -t {seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} -vf format=argb -c:v qtrle \"{path}\"")
            { RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit, so its text is available as the
        // assertion message.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    private uint Pixel(int x, int y)
    {
        using var frame = new FrameBuffer(_engine.Video.ProgramOutput.Format);
        // 0 matches neither Red nor IsBlue, so a frame that could not be copied only makes the
        // waited-for condition false, and WaitFor tries again.
        if (!_engine.Video.ProgramOutput.TryCopyFrame(frame)) return 0;
        // There are four bytes per pixel, row after row, with no padding. For (120, 67) on the
        // 160-wide frame the offset is (67×160+120)×4 = 43360.
        return MemoryMarshal.Read<uint>(frame.AsSpan()[((y * frame.Width + x) * 4)..]);
    }

    /// <summary>The clip's blue, give or take ffmpeg's rounding through YUV.</summary>
    private static bool IsBlue(uint p) => p >> 24 == 0xFF && (p & 0xFF) > 0xF0 && (p >> 16 & 0xFF) < 0x10 && (p >> 8 & 0xFF) < 0x10;

    private static void WaitFor(Func<bool> done, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // Each wait gives up after eight seconds and fails with the name of the step.
            Assert.True(watch.ElapsedMilliseconds < 8000, "no llegó: " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>The bottom-right quarter of the 1920×1080 frame is (80..160, 45..90) on the 160×90 program.</summary>
    private static (double, double, double, double) BottomRight(int w, int h) => (960, 540, 960, 540);

    [Fact]
    public void ShowDrawsTheClipInItsBoxOnTheProgramAndHideTakesItAway()
    {
        WaitFor(() => Pixel(120, 67) == Red, "programa rojo");
        (int, int) natural = default;
        // The layout callback receives the clip's natural size, which is captured here to check
        // that it is the 64×36 that ffmpeg made.
        _graphics.Show("logo_1", BlueClip(2), (w, h) => { natural = (w, h); return BottomRight(w, h); }, 1, loop: true);
        Assert.Equal((64, 36), natural);

        WaitFor(() => IsBlue(Pixel(120, 67)), "clip en su caja");
        // A pixel in the top-left quarter stays red, so the clip stays inside its box.
        Assert.Equal(Red, Pixel(40, 22));

        _graphics.Hide("logo_1");
        WaitFor(() => Pixel(120, 67) == Red, "caja vacía tras Hide");
    }

    [Fact]
    public void ANonLoopingClipComesOffAndCallsOnCompleteWhenItEnds()
    {
        using var ended = new ManualResetEventSlim();
        // The 0.6 s clip does not loop, so it must end by itself and call ended.Set through
        // onComplete.
        _graphics.Show("banner_1", BlueClip(0.6), BottomRight, 1, loop: false, onComplete: ended.Set);
        WaitFor(() => IsBlue(Pixel(120, 67)), "clip en su caja");
        Assert.True(ended.Wait(5000), "onComplete no llegó");
        WaitFor(() => Pixel(120, 67) == Red, "caja vacía al terminar");
    }
}
