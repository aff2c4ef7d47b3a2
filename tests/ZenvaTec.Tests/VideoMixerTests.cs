/*
 * Drives a VideoMixer end to end on a small 128×72 format with solid-colour inputs, then reads the
 * program output back pixel by pixel to check cuts, fades, fade to black, the NV12 program event
 * and overlay channels. The constructor builds a fresh mixer and two started inputs for each test,
 * all sharing one Stopwatch-based microsecond clock, and Dispose releases the mixer before the
 * inputs it listed. After Start the picture arrives on its own time, so picture checks poll
 * through WaitFor with a three-second limit, while bus and routing state are asserted right after
 * each call.
 */
using System.Diagnostics;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Tests;

public sealed class VideoMixerTests : IDisposable
{
    /// <summary>
    /// 128×72 keeps each frame small; (64, 36), the point most checks read, is its centre.
    /// </summary>
    private static readonly VideoFormat Format = new(128, 72, 50);
    /// <summary>
    /// Compared with the uint that Pixel reads, so alpha is the top byte, red the next, then green
    /// and blue.
    /// </summary>
    private const uint Red = 0xFFFF0000, Blue = 0xFF0000FF, Green = 0xFF00FF00;

    /// <summary>
    /// The mixer and every input read this one clock, so they agree on time.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<InputSource> _inputs = [];
    private readonly VideoMixer _mixer;
    private readonly InputSource _red, _blue;

    public VideoMixerTests()
    {
        // Joined as MixEngine joins it: the engine's clock and its input lookup.
        _mixer = new VideoMixer(Format, ClockUs) { FindInput = id => _inputs.FirstOrDefault(i => i.Id == id) };
        // Both inputs are started and added to _inputs before any test runs, so FindInput can
        // resolve them by id.
        _red = Color("#ff0000");
        _blue = Color("#0000ff");
    }

    /// <summary>
    /// Multiplying before dividing keeps sub-tick precision: at a 10 MHz frequency, 15 ticks give
    /// 15,000,000 / 10,000,000 = 1 µs.
    /// </summary>
    private long ClockUs() => _clock.ElapsedTicks * 1_000_000 / Stopwatch.Frequency;

    /// <summary>
    /// The optional layout places the colour inside the frame, as the overlay test does; without it
    /// a default InputLayout is used.
    /// </summary>
    private InputSource Color(string hex, InputLayout? layout = null)
    {
        var input = new ColorInputSource(
            new InputDefinition { Kind = InputKind.Color, Color = hex, Layout = layout ?? new InputLayout() }, Format, ClockUs);
        input.Start();
        _inputs.Add(input);
        return input;
    }

    /// <summary>
    /// Each pixel takes four bytes, so the offset is (y × width + x) × 4; the centre (64, 36)
    /// starts at (36 × 128 + 64) × 4 = 18,688. The assertion fails if no program frame can be
    /// copied yet.
    /// </summary>
    private uint Pixel(int x, int y)
    {
        using var frame = new FrameBuffer(_mixer.ProgramOutput.Format);
        Assert.True(_mixer.ProgramOutput.TryCopyFrame(frame));
        return System.Runtime.InteropServices.MemoryMarshal.Read<uint>(frame.AsSpan()[((y * frame.Width + x) * 4)..]);
    }

    /// <summary>
    /// Polls every 10 ms and fails with the given text after three seconds, so a slow render is
    /// tolerated but a wrong picture cannot hang the test.
    /// </summary>
    private static void WaitFor(Func<bool> done, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 3000, "no llegó: " + what);
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Any exception from Pixel, including its failed assertion before the first frame exists,
    /// counts as not yet, so the wait also covers start-up.
    /// </summary>
    private void WaitForColour(uint colour, int x = 64, int y = 36)
        => WaitFor(() => { try { return Pixel(x, y) == colour; } catch { return false; } }, $"{colour:X8} en ({x},{y})");

    [Fact]
    public void BusesSwapOnCutAndFadeAndWeighTheAudio()
    {
        int routing = 0;
        // Counted with Interlocked and read with Volatile.Read, since the event at the end of a
        // fade is awaited while the mixer runs.
        _mixer.RoutingChanged += (_, _) => Interlocked.Increment(ref routing);
        _mixer.SetProgram(_red);
        _mixer.SetPreview(_blue);
        Assert.Equal(2, routing);
        Assert.Equal(1f, _mixer.ProgramWeight(_red));
        Assert.Equal(0f, _mixer.ProgramWeight(_blue));
        _mixer.Start();
        // A second Start must leave the running mixer working; the picture still has to reach red.
        _mixer.Start();
        WaitForColour(Red);

        // A cut swaps the buses at once and raises exactly one more routing event.
        _mixer.Cut();
        Assert.Same(_blue, _mixer.Program);
        Assert.Same(_red, _mixer.Preview);
        Assert.Equal(3, routing);
        WaitForColour(Blue);

        // Fade sets TransitionTarget but keeps Program unchanged until it ends; meanwhile the two
        // weights must sum to 1 within three decimals.
        _mixer.Fade(800);
        Assert.Same(_red, _mixer.TransitionTarget);
        Assert.Same(_blue, _mixer.Program);
        Assert.Equal(4, routing);
        WaitFor(() => _mixer.ProgramWeight(_red) is > 0.05f and < 0.95f, "peso intermedio");
        Assert.Equal(1f, _mixer.ProgramWeight(_red) + _mixer.ProgramWeight(_blue), 3);
        // Half way the program frame is a mix of the two, neither one nor the other.
        WaitFor(() => Pixel(64, 36) is var p && (p & 0xFF) is > 0x20 and < 0xE0 && (p >> 16 & 0xFF) is > 0x20 and < 0xE0, "mezcla");

        // When the fade ends the target clears and the buses swap as a cut would; the fifth
        // routing event may come later than the swap, hence the separate wait.
        WaitFor(() => _mixer.TransitionTarget is null, "fin del fundido");
        Assert.Same(_red, _mixer.Program);
        Assert.Same(_blue, _mixer.Preview);
        WaitFor(() => Volatile.Read(ref routing) == 5, "aviso del fin del fundido");
        Assert.Equal(1f, _mixer.ProgramWeight(_red));
        Assert.Equal(0f, _mixer.ProgramWeight(_blue));
        WaitForColour(Red);
    }

    [Fact]
    public void FadeToBlackFlipsAtOnceAndBlacksTheProgram()
    {
        _mixer.SetProgram(_red);
        _mixer.Start();
        WaitForColour(Red);

        // The flag flips the moment FadeToBlack is called, while the picture only reaches black
        // over the 150 ms.
        _mixer.FadeToBlack(150);
        Assert.True(_mixer.IsFadedToBlack);
        // Only the colour bytes are compared, so black with any alpha passes.
        WaitFor(() => (Pixel(64, 36) & 0xFFFFFF) == 0, "negro");

        // A second call while faded takes the program back up.
        _mixer.FadeToBlack(150);
        Assert.False(_mixer.IsFadedToBlack);
        WaitForColour(Red);
    }

    [Fact]
    public async Task ProgramNv12CarriesTheProgramAtTheFormatSize()
    {
        _mixer.SetProgram(_red);
        var got = new TaskCompletionSource<(int W, int H, byte[] Luma)>();
        _mixer.ProgramNv12 += frame =>
        {
            // Only the first Width × Height bytes of frame.Data are copied, the luma plane of
            // NV12; TrySetResult keeps the first frame and ignores later ones.
            var luma = new byte[frame.Width * frame.Height];
            System.Runtime.InteropServices.Marshal.Copy(frame.Data, luma, 0, luma.Length);
            got.TrySetResult((frame.Width, frame.Height, luma));
        };
        _mixer.Start();

        var (w, h, y) = await got.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Equal((Format.Width, Format.Height), (w, h));
        // BT.709 limited range: red is 63 (blue would be 32, black 16).
        Assert.All(y, v => Assert.InRange(v, 61, 65));
    }

    [Fact]
    public void OverlayChannelOnAirShowsInTheProgram()
    {
        // A green box on the right half, over a red program.
        var green = Color("#00ff00", new InputLayout { X = 0.5, Width = 0.5, Fit = LayoutFit.Stretch });
        _mixer.SetProgram(_red);
        _mixer.Start();
        WaitForColour(Red, 96, 36);

        // The same ToggleOverlay call on channel 0 puts the input on air here and takes it off
        // again below.
        _mixer.ToggleOverlay(0, green, 0);
        Assert.True(_mixer.OverlayOnAir(0));
        Assert.Same(green, _mixer.OverlayInput(0));
        WaitForColour(Green, 96, 36);
        Assert.Equal(Red, Pixel(32, 36));

        _mixer.ToggleOverlay(0, green, 0);
        Assert.False(_mixer.OverlayOnAir(0));
        WaitForColour(Red, 96, 36);
    }

    public void Dispose()
    {
        // The mixer goes first so it stops reading the inputs before they are disposed.
        _mixer.Dispose();
        foreach (var input in _inputs) input.Dispose();
    }
}
