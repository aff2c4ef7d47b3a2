using System.Diagnostics;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Tests;

/// <summary>
/// DirectShow exists only on Windows: here the "ffmpeg" the camera runs is a script that writes down its
/// arguments and answers with the real ffmpeg, a test picture as raw NV12 on its output and a tone to the
/// audio address it was given (the last argument).
/// </summary>
public sealed class CameraSourceTests : IDisposable
{
    private static readonly VideoFormat Format = new(160, 90, 25);
    private readonly string _dir = Directory.CreateTempSubdirectory("zenvatec-camera-").FullName;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Multiplying before dividing keeps sub-millisecond precision: with a Frequency of 10,000,000,
    /// 25,000,000 ticks give 2,500,000 µs.
    /// </summary>
    private long ClockUs() => _clock.ElapsedTicks * 1_000_000 / Stopwatch.Frequency;

    /// <summary>
    /// Polls every 20 ms and fails the test once 8 seconds pass without the condition becoming
    /// true.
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
    public void OpensTheDeviceInItsModeAndDeliversFramesAndSound()
    {
        var script = Path.Combine(_dir, "ffmpeg");
        File.WriteAllText(script, $"""
            #!/bin/sh
            printf '%s\n' "$@" > "{_dir}/args"
            for a; do out=$a; done
            exec ffmpeg -hide_banner -nostdin -nostats -loglevel info -re -f lavfi -i testsrc=size=64x48:rate=25 -re -f lavfi -i sine=frequency=440:sample_rate=48000 \
              -map 0:v -fps_mode passthrough -f rawvideo -pix_fmt nv12 pipe:1 -map 1:a -ac 2 -ar 48000 -f f32le "$out"
            """.Replace("\r", ""));
        // The script has to be executable, because CameraSource runs it in place of ffmpeg.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The script path stands where the ffmpeg path goes. The 1280×720, 29.97 fps and MJPG mode
        // only shows up in the saved arguments, not in the frames the script sends.
        var camera = new CameraSource(new InputDefinition
        {
            Kind = InputKind.Camera, Name = "cámara", Source = "Cam Link 4K", AudioDevice = "Mic (USB)",
            CameraWidth = 1280, CameraHeight = 720, CameraFps = 29.97, CameraFormat = "MJPG",
        }, Format, ClockUs, script);
        try
        {
            camera.Start();
            using var frame = new FrameBuffer(Format);
            WaitFor(() => camera.State == InputState.Live && camera.TryCopyFrame(frame), "cuadro de la cámara");
            // The reported size is that of the 64×48 test picture, not the 1280×720 that was asked
            // for.
            Assert.Equal((64, 48), camera.SourceSize);
            WaitFor(() => camera.Audio.BufferedFrames > 0, "audio de la cámara");

            var args = File.ReadAllLines(Path.Combine(_dir, "args"));
            string line = string.Join(' ', args);
            Assert.StartsWith("-hide_banner", line);
            // MJPG becomes -vcodec mjpeg. The video and audio devices are joined into one dshow
            // input, so both streams are mapped from input 0.
            Assert.Contains("-f dshow -video_size 1280x720 -framerate 29.97 -vcodec mjpeg -i video=Cam Link 4K:audio=Mic (USB) ", line);
            Assert.Contains("-map 0:v:0 -fps_mode passthrough -f rawvideo -pix_fmt nv12 pipe:1 -map 0:a:0 -ac 2 -ar 48000 -f f32le tcp://127.0.0.1:", line);
        }
        finally { camera.Dispose(); }
        Assert.Equal(InputState.Stopped, camera.State);

        // Without ffmpeg the camera can't open: it says so instead of starting.
        var none = new CameraSource(new InputDefinition { Kind = InputKind.Camera, Source = "Cam Link 4K" }, Format, ClockUs, null);
        none.Start();
        Assert.Equal(InputState.Error, none.State);
        Assert.Contains("FFmpeg", none.LastError);
    }
}
