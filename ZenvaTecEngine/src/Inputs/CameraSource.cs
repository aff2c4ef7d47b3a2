using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Cámara o tarjeta de captura fuera de VLC: FFmpeg la abre por DirectShow en el modo de la
/// definición (o el automático) y entrega los cuadros en NV12 crudo por su salida estándar; el
/// audio del dispositivo elegido llega aparte, en float estéreo a 48 kHz. Si la señal se pierde,
/// se vuelve a abrir sola; al detenerla se mata el proceso.
/// </summary>
public sealed class CameraSource : InputSource
{
    /// <summary>Espera entre una caída y el siguiente intento.</summary>
    private const int RetryMs = 5000;
    /// <summary>Adelanto con el que se sella el audio respecto del reloj.</summary>
    private const long LeadUs = 90_000;
    /// <summary>20 ms of audio at 48 kHz.</summary>
    private const int AudioBlockFrames = 960;

    // The size FFmpeg writes, from its output description: "Stream #0:0: Video: rawvideo (NV12 / 0x3231564E), nv12, 1280x720, ...".
    private static readonly Regex OutputSize = new(@"Stream #\d+:\d+.*: Video: .*?, (?<w>\d+)x(?<h>\d+)");

    private readonly string? _ffmpeg;
    private Thread? _thread;
    private volatile bool _stopping;
    private Process? _process;
    private volatile string? _lastLine;

    public CameraSource(InputDefinition definition, VideoFormat format, Func<long> clockUs, string? ffmpegPath)
        : base(definition, format, clockUs)
        => _ffmpeg = ffmpegPath;

    private string Device => Definition.Source.Trim();
    private string AudioDevice => Definition.AudioDevice.Trim();

    public override bool HasAudio => AudioDevice.Length > 0;

    public override PlayPosition Position => State == InputState.Live
        ? new PlayPosition(0, 0, IsLive: true)
        : PlayPosition.None;

    public override void Start()
    {
        if (_thread != null) return;
        if (_ffmpeg is null)
        {
            Fail("La cámara se abre con FFmpeg: indica dónde está en la configuración");
            EngineLog.Warn($"Entrada «{Name}»: {LastError}");
            return;
        }
        if (Device.Length == 0)
        {
            Fail("Elige un dispositivo de video.");
            return;
        }
        _stopping = false;
        LastError = null;
        State = InputState.Starting;
        _thread = new Thread(Run) { IsBackground = true, Name = $"Cámara ({Name})" };
        _thread.Start();
    }

    public override void Stop()
    {
        var t = _thread;
        if (t is null) return;
        _stopping = true;
        // Killing FFmpeg closes its pipe, so the blocked read returns.
        KillProcess();
        t.Join(2000);
        _thread = null;
        Audio.Flush();
        State = InputState.Stopped;
    }

    public override void Dispose()
    {
        Stop();
        DisposeFrames();
    }

    private void Run()
    {
        try
        {
            // The automatic mode asks the device once per start, not on every reconnection.
            var mode = Mode();
            while (!_stopping)
            {
                Capture(mode);
                if (_stopping) break;
                var why = _lastLine is { Length: > 0 } line ? line : "FFmpeg se cerró";
                EngineLog.Warn($"Entrada «{Name}»: se perdió la cámara «{Device}» ({why}); se vuelve a abrir en {RetryMs / 1000} s");
                LastError = "Sin señal de " + Device + ": " + why;
                State = InputState.Error;
                Pause(RetryMs);
            }
        }
        catch (Exception ex)
        {
            // A failure here never reaches the rest of the engine: only this input stops.
            Fail("Falló la cámara: " + ex.Message);
            EngineLog.Error($"Entrada «{Name}»: falló la cámara; la entrada se detiene (el resto sigue)", ex);
        }
    }

    /// <summary>
    /// The definition's mode; 0 means automatic, chosen from what the device declares. Without
    /// an answer from the device, FFmpeg opens it in its own default.
    /// </summary>
    private (int Width, int Height, double Fps, string Format) Mode()
    {
        var d = Definition;
        if (d.CameraWidth > 0 && d.CameraHeight > 0)
            return (d.CameraWidth, d.CameraHeight, d.CameraFps, d.CameraFormat);
        if (CaptureDevices.AutoMode(CaptureDevices.Modes(Device)) is { } best)
            return (best.Mode.Width, best.Mode.Height, best.Fps, best.Mode.Format);
        return (0, 0, 0, "");
    }

    /// <summary>
    /// The FFmpeg command line: the DirectShow device in the given mode, video out as raw NV12
    /// on the standard output and, with an audio device, its sound as f32le to the local port.
    /// </summary>
    private string Arguments((int Width, int Height, double Fps, string Format) mode, int audioPort)
    {
        var a = "-hide_banner -nostdin -nostats -loglevel info -f dshow ";
        if (mode.Width > 0 && mode.Height > 0) a += $"-video_size {mode.Width}x{mode.Height} ";
        if (mode.Fps > 0) a += $"-framerate {mode.Fps.ToString(CultureInfo.InvariantCulture)} ";
        // Compressed modes are chosen by codec, the others by pixel format (DirectShow names to FFmpeg names).
        a += mode.Format.ToUpperInvariant() switch
        {
            "MJPG" => "-vcodec mjpeg ",
            "H264" => "-vcodec h264 ",
            "YUY2" => "-pixel_format yuyv422 ",
            "UYVY" => "-pixel_format uyvy422 ",
            "NV12" => "-pixel_format nv12 ",
            "I420" or "IYUV" or "YV12" => "-pixel_format yuv420p ",
            "RGB24" => "-pixel_format bgr24 ",
            "RGB32" => "-pixel_format bgr0 ",
            _ => "",
        };
        a += $"-i video=\"{Device}\"";
        if (audioPort > 0) a += $":audio=\"{AudioDevice}\"";
        // Each camera frame goes out as it arrives: no duplicated or dropped frames to hold a rate.
        a += " -map 0:v:0 -fps_mode passthrough -f rawvideo -pix_fmt nv12 pipe:1";
        if (audioPort > 0) a += $" -map 0:a:0 -ac 2 -ar 48000 -f f32le tcp://127.0.0.1:{audioPort}";
        return a;
    }

    /// <summary>One FFmpeg run, until its output ends or the input stops.</summary>
    private void Capture((int Width, int Height, double Fps, string Format) mode)
    {
        _lastLine = null;
        TcpListener? listener = null;
        Thread? audio = null;
        try
        {
            // The audio comes back over a local connection that FFmpeg opens to this port.
            if (HasAudio)
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            var port = listener is null ? 0 : ((IPEndPoint)listener.LocalEndpoint).Port;

            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = _ffmpeg!, Arguments = Arguments(mode, port),
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                    },
                };
                var size = new TaskCompletionSource<(int Width, int Height)>(TaskCreationOptions.RunContinuationsAsynchronously);
                var output = false;
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data is not { } line || line.Trim().Length == 0) return;
                    _lastLine = line.Trim();
                    // Only the output's description has the size FFmpeg writes; the input's is the camera's own.
                    if (line.StartsWith("Output #", StringComparison.Ordinal)) output = true;
                    else if (output && OutputSize.Match(line) is { Success: true } m)
                        size.TrySetResult((int.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture),
                                           int.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture)));
                };
                // Held before it starts, so that the cleanup below disposes it whatever happens.
                _process = process;
                process.Start();
                process.BeginErrorReadLine();
                if (_stopping) return;

                if (listener is not null)
                {
                    var l = listener;
                    audio = new Thread(() => ReadAudio(l)) { IsBackground = true, Name = $"Cámara ({Name}) audio" };
                    audio.Start();
                }

                // The frames can't be read before their size is known.
                while (!size.Task.IsCompleted)
                {
                    if (_stopping) return;
                    if (process.WaitForExit(100))
                    {
                        // The parameterless wait also drains what is left of the error output.
                        process.WaitForExit();
                        break;
                    }
                }
                if (!size.Task.IsCompleted) return;
                ReadFrames(process.StandardOutput.BaseStream, size.Task.Result.Width, size.Task.Result.Height);
            }
            catch (Exception ex)
            {
                if (!_stopping) _lastLine = "no se pudo abrir FFmpeg: " + ex.Message;
            }
        }
        finally
        {
            KillProcess();
            // Stopping the listener also ends a wait for FFmpeg's connection.
            listener?.Stop();
            audio?.Join(1000);
        }
    }

    private unsafe void ReadFrames(Stream stream, int width, int height)
    {
        // FFmpeg's packed NV12: the Y plane, then the UV plane with half as many rows.
        int chromaRow = width + 1 & ~1;
        int chromaRows = (height + 1) / 2;
        var buffer = new byte[width * height + chromaRow * chromaRows];
        while (!_stopping && ReadFull(stream, buffer))
        {
            var frame = Back(width, height);
            fixed (byte* src = buffer)
            {
                var dst = (byte*)frame.Data;
                UyvyToNv12.CopyRows(src, width, width, height, dst, frame.Pitch);
                UyvyToNv12.CopyRows(src + width * height, chromaRow, chromaRow, chromaRows, dst + frame.Pitch * frame.Lines, frame.Pitch);
            }
            lock (_frameSync)
            {
                var previous = _front;
                _front = frame;
                _back = previous;
                _sequence++;
            }
            // The first frame of each run puts the input on air.
            if (State != InputState.Live)
            {
                LastError = null;
                State = InputState.Live;
                EngineLog.Info($"Entrada «{Name}»: cámara «{Device}» en {width}x{height}");
            }
        }
    }

    /// <summary>A frame always goes in whole; zero means FFmpeg's output ended.</summary>
    private static bool ReadFull(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read <= 0) return false;
            offset += read;
        }
        return true;
    }

    /// <summary>On its own thread: f32le stereo at 48 kHz from FFmpeg, queued like NDI audio.</summary>
    private void ReadAudio(TcpListener listener)
    {
        try
        {
            using var client = listener.AcceptTcpClient();
            using var stream = client.GetStream();
            var bytes = new byte[AudioBlockFrames * 2 * sizeof(float)];
            var pcm = new float[AudioBlockFrames * 2];
            long nextPts = -1;
            while (!_stopping && ReadFull(stream, bytes))
            {
                Buffer.BlockCopy(bytes, 0, pcm, 0, bytes.Length);
                // Contiguous while within 40 ms of clock + 90 ms; past that it snaps back to the clock.
                var pts = ClockUs() + LeadUs;
                if (nextPts < 0 || Math.Abs(nextPts - pts) > 40_000) nextPts = pts;
                Audio.Enqueue(nextPts, pcm);
                nextPts += AudioBlockFrames * 1_000_000L / 48_000;
            }
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            // The connection ended with FFmpeg, or the listener was stopped before it connected.
        }
    }

    /// <summary>
    /// Stops FFmpeg without waiting for it: killing it is enough to end the pipe.
    /// </summary>
    private void KillProcess()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(); } catch { }
        try { process.Dispose(); } catch { }
    }

    private void Pause(int ms)
    {
        // In 100 ms steps, so that Stop is seen quickly.
        for (var left = ms; left > 0 && !_stopping; left -= 100)
            Thread.Sleep(100);
    }

    // ------------------------------------------------------------------ cuadros

    private readonly object _frameSync = new();
    private readonly Nv12Converter _converter = new();
    private CameraFrame? _front, _back;
    private long _sequence;
    private FrameBuffer? _converted;     // el cuadro NV12 ya convertido para la compositora
    private long _convertedSeq = -1;     // ...y el cuadro del que salió

    public override (int Width, int Height) SourceSize
    {
        get
        {
            lock (_frameSync) return _front is { } f ? (f.Width, f.Height) : base.SourceSize;
        }
    }

    private CameraFrame Back(int width, int height)
    {
        var back = _back;
        if (back is not null && back.Width == width && back.Height == height) return back;
        back?.Dispose();
        return _back = new CameraFrame(width, height);
    }

    public override bool UploadFrame(IFrameUploader uploader)
    {
        lock (_frameSync)
        {
            if (_front is not { } f) return false;
            uploader.UploadNv12(_sequence, f.Data, f.Data + f.Pitch * f.Lines, f.Pitch, f.Width, f.Height);
            return true;
        }
    }

    public override unsafe bool TryCopyFrame(FrameBuffer dest)
    {
        lock (_frameSync)
        {
            if (_front is not { } f) return false;
            // Converted once per received frame into the shared frame.
            if (_converted is null || _converted.Width != dest.Width || _converted.Height != dest.Height)
            {
                _converted?.Dispose();
                _converted = new FrameBuffer(dest.Width, dest.Height);
                _convertedSeq = -1;
            }
            if (_convertedSeq != _sequence)
            {
                var src = (byte*)f.Data;
                _converter.Convert(src, src + f.Pitch * f.Lines, f.Pitch, f.Width, f.Height, _converted);
                _convertedSeq = _sequence;
            }
            dest.CopyFrom(_converted);
            dest.TimestampUs = ClockUs();
            return true;
        }
    }

    protected override void OnFormatChanged()
    {
        lock (_frameSync) _convertedSeq = -1;
    }

    private void DisposeFrames()
    {
        lock (_frameSync)
        {
            _front?.Dispose();
            _back?.Dispose();
            _front = _back = null;
            _converted?.Dispose();
            _converted = null;
        }
    }

    /// <summary>Cuadro NV12 en memoria nativa: Y y luego UV, con la fila alineada a 64.</summary>
    private sealed class CameraFrame : IDisposable
    {
        public unsafe CameraFrame(int width, int height)
        {
            Width = width;
            Height = height;
            Pitch = UyvyToNv12.PitchFor(width);
            Lines = height + 1 & ~1;
            Data = (IntPtr)NativeMemory.AllocZeroed((nuint)UyvyToNv12.BytesFor(width, height));
        }

        public int Width { get; }
        public int Height { get; }
        public int Pitch { get; }
        public int Lines { get; }
        public IntPtr Data { get; private set; }

        public unsafe void Dispose()
        {
            if (Data == IntPtr.Zero) return;
            NativeMemory.Free((void*)Data);
            Data = IntPtr.Zero;
        }
    }
}
