using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Reproduce un gráfico animado (por ejemplo un <c>.mov</c> con transparencia) como una fuente de entrada
/// normal. FFmpeg decodifica el primer stream de video a BGRA por un pipe; si el clip trae alfa, cada cuadro se
/// premultiplica al copiarlo, y si no, se vuelve opaco. El audio del archivo no se usa.
///
/// Los cuadros conservan el tamaño del clip, salvo que pase de 1920×1080: entonces se achica para caber.
/// Los clips cortos se precargan en memoria y se repiten desde ahí.
/// </summary>
public sealed class AlphaClip : IDisposable
{
    // Short clips (under 10 s, below full HD and within 512 MB decoded) are preloaded into memory and played
    // from there: exact looping and no decoding on every repetition.
    private const double PreloadMaxSec = 10d;
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes.
    /// </summary>
    private const long PreloadMaxBytes = 512L * 1024 * 1024;

    // Larger clips are scaled down to fit 1920×1080: decoding and publishing 4K in software at 25 fps costs a
    // lot more CPU than the result earns.
    private const int MaxWidth = 1920;
    private const int MaxHeight = 1080;
    private readonly string _ffmpeg;
    private readonly string _path;
    private readonly string _name;
    private readonly AlphaClipInfo _info;
    private readonly bool _loop;
    private readonly bool _preload;
    /// <summary>
    /// BGRA, four bytes per pixel of the fitted size; 1280×720 gives 3,686,400.
    /// </summary>
    private readonly int _frameBytes;
    /// <summary>
    /// _front is the frame Upload and CopyTo read. When not preloaded, _back is the buffer the next
    /// frame is written into.
    /// </summary>
    private IntPtr _front;
    private IntPtr _back;
    /// <summary>
    /// Raised once per published frame, so the uploader can tell a new frame from the same one.
    /// </summary>
    private long _sequence;
    private bool _disposed;
    /// <summary>
    /// Survives Stop and Start, so a restart plays from memory instead of decoding again.
    /// </summary>
    private volatile bool _preloadComplete;
    private Thread? _thread;
    private volatile bool _running;
    private Process? _process;
    /// <summary>
    /// Guards _front, _back swaps, _frames, _sequence and _disposed.
    /// </summary>
    private readonly object _sync = new();

    // Preloaded frames, in native memory owned by this class.
    private readonly System.Collections.Generic.List<IntPtr> _frames = [];

    public AlphaClip(string ffmpeg, string path, AlphaClipInfo info, bool loop, string name)
    {
        _ffmpeg = ffmpeg;
        _path = path;
        _info = info;
        _loop = loop;
        _name = name;

        var (width, height) = FitSize(info.Width, info.Height);
        Width = width;
        Height = height;
        _frameBytes = width * height * 4;
        // Held between 1 and 60 fps.
        Fps = Math.Clamp(info.Fps, 1, 60);

        // Preloading only applies to short clips below full HD and within a sensible total of decoded memory.
        var total = (long)Math.Ceiling(info.DurationSec * Fps + 2) * _frameBytes;
        // Uses the clip's own size, not the fitted one, and an unknown duration (0) never
        // preloads. Example: 8 s at 25 fps and 1280×720 needs ceil(202) × 3,686,400 = 744,652,800
        // bytes, above the limit, so it streams.
        _preload = info.DurationSec > 0 && info.DurationSec < PreloadMaxSec
                   && info.Width * info.Height < 1920 * 1080 && total <= PreloadMaxBytes;
    }

    /// <summary>The clip's resulting size, at most 1920×1080.</summary>
    public int Width { get; }
    public int Height { get; }
    public double Fps { get; }
    public bool HasAlpha => _info.HasAlpha;

    /// <summary>Decoded into memory once and loops from there.</summary>
    public bool Preloaded => _preload;

    /// <summary>True when a clip without a loop has reached the end and the source should return to empty.</summary>
    public bool Ended { get; private set; }

    public string? Error { get; private set; }

    /// <summary>Raised when the decoding ends or fails, so that the source can go off without waiting to be queried. From the decoding thread.</summary>
    public event Action? StateChanged;

    private static (int Width, int Height) FitSize(int w, int h)
    {
        // Rounded down to even, never below 2: 1279×721 becomes 1278×720.
        if (w <= MaxWidth && h <= MaxHeight) return (Math.Max(2, w & ~1), Math.Max(2, h & ~1));
        // Aspect is kept. 4096×2160 scales by min(0.46875, 0.5), giving 1920×1012.5, which becomes
        // 1920×1012.
        var scale = Math.Min(MaxWidth / (double)w, MaxHeight / (double)h);
        return (Math.Max(2, (int)(w * scale) & ~1), Math.Max(2, (int)(h * scale) & ~1));
    }

    public void Start()
    {
        // Does nothing while running or after Dispose.
        if (_running || _disposed) return;
        _running = true;
        Ended = false;
        Error = null;
        // Below normal: FFmpeg's real-time decoding must not take cadence away from the frame loop that builds
        // the output.
        _thread = new Thread(Run) { IsBackground = true, Name = "ZenvaTec gráfico animado " + _name, Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public void Stop()
    {
        // Killing FFmpeg first closes the pipe, so a blocked read returns before the one-second
        // join.
        _running = false;
        KillProcess();
        _thread?.Join(1000);
        _thread = null;
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        // Pacing follows an absolute schedule. At 25 fps, frames are due at 40, 80, 120 ms; only
        // waits longer than 1 ms sleep, and being more than 4 frames (160 ms) late restarts the
        // schedule from now.
        double frameMs = 1000.0 / Fps, next = 0;
        void Pace()
        {
            next += frameMs;
            var sleep = next - clock.Elapsed.TotalMilliseconds;
            if (sleep > 1) Thread.Sleep((int)sleep);
            else if (sleep < -frameMs * 4) next = clock.Elapsed.TotalMilliseconds; // a stall: without this it warps into a frantic march
        }

        try
        {
            // Read once per run; a preload finished during this run sets it locally at the end of
            // the pass.
            var havePreload = _preloadComplete;
            // A preload wanted but not finished frees any frames an interrupted run left, before
            // decoding from the start again.
            if (_preload && !havePreload) ClearPreloaded();

            var buffer = new byte[_frameBytes];
            while (_running)
            {
                if (_preload && havePreload)
                {
                    // Already decoded: it plays from memory, looping only when the clip loops. Reading the count does not block for long.
                    int count; lock (_sync) count = _frames.Count;
                    if (count <= 1 && !_loop) { Pace(); break; }
                    // With one frame or none there is nothing to animate: the frame stays
                    // published and the loop only rechecks _running every 200 ms.
                    if (count <= 1) { Thread.Sleep(200); continue; }

                    for (var i = 0; i < count && _running; i++)
                    {
                        lock (_sync)
                        {
                            // Checked under the lock so a frame freed by Dispose is never
                            // published.
                            if (_disposed) return;
                            _front = _frames[i];
                            _sequence++;
                        }
                        Pace();
                    }
                    if (!_loop) break;
                    continue;
                }

                var decoded = Decode(buffer, Pace);
                if (!_running) break;

                // Zero frames ends the thread with an error, even for looping clips, rather than
                // restarting FFmpeg forever.
                if (decoded == 0)
                {
                    Error ??= "FFmpeg no entregó ningún cuadro";
                    EngineLog.Warn($"Gráfico animado «{_name}»: {Error}");
                    break;
                }

                if (_preload)
                {
                    // After the first full pass every later iteration plays from memory.
                    _preloadComplete = havePreload = true;
                    long megabytes;
                    lock (_sync) megabytes = _frames.Count * (long)_frameBytes / 1_048_576;
                    EngineLog.Info($"Gráfico animado «{_name}»: {decoded} cuadros precargados ({megabytes} MB); el bucle ya no decodifica");
                }

                // Without a loop there is exactly one pass.
                if (!_loop) break;
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            EngineLog.Error($"Gráfico animado «{_name}» se detuvo", ex);
        }
        finally
        {
            KillProcess();
            // Ended is raised on a natural end without a loop (still _running) or on any error. A
            // Stop clears _running, so stopping alone raises nothing.
            if ((_running && !_loop) || Error is not null)
            {
                Ended = true;
                StateChanged?.Invoke();
            }
        }
    }

    /// <summary>Decodes one pass and returns the number of frames handed over to the engine.</summary>
    private int Decode(byte[] buffer, Action pace)
    {
        // -map 0:v:0 takes only the first video stream
        var args = "-hide_banner -nostdin -loglevel error ";
        if (_info.ForcedDecoder is { } forced) args += $"-c:v {forced} "; // the decoder the clip's info asks for, if any
        // -an and -sn drop audio and subtitles. The path is quoted so spaces survive.
        args += $"-i \"{_path}\" -an -sn -map 0:v:0 ";
        // Scaling is only added when FitSize changed the size, and it is exactly the fitted size,
        // so each frame is _frameBytes long.
        if (Width != _info.Width || Height != _info.Height) args += $"-vf scale={Width}:{Height}:flags=bilinear ";
        // The invariant culture keeps 29.97 from becoming "29,97". Constant frame rate at Fps
        // makes frame count and pacing agree.
        args += $"-fps_mode cfr -r {Fps.ToString(System.Globalization.CultureInfo.InvariantCulture)} -f rawvideo -pix_fmt bgra pipe:1";

        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo
            {
                FileName = _ffmpeg, Arguments = args,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            }) ?? throw new InvalidOperationException("no arrancó");
        }
        catch (Exception ex) { Error = "no se pudo abrir FFmpeg: " + ex.Message; return 0; }

        _process = process;
        // Failure is ignored: FFmpeg may already have exited.
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

        // The error stream is drained in the background; its first line becomes the error when no frame arrives
        var errTask = process.StandardError.ReadToEndAsync();

        var stream = process.StandardOutput.BaseStream;
        var count = 0;
        while (_running)
        {
            if (!ReadFull(stream, buffer)) break; // closed because the file ended, because the clip was replaced or because ZENVATEC closed it
            Publish(buffer);
            count++;
            pace();
        }

        KillProcess();
        // Waits at most 500 ms, and only when no frame arrived.
        if (count == 0 && errTask.Wait(500))
        {
            var msg = errTask.Result.Trim();
            // Only the first line is kept as the error.
            if (msg.Length > 0) Error = msg.Split('\n')[0].Trim();
        }

        return count;
    }

    /// <summary>A frame always goes in whole: FFmpeg splits its output in writes of any size, and half a frame is never looked at.</summary>
    private static bool ReadFull(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            // Zero means end of stream; a partly read frame is discarded.
            if (read <= 0) return false;
            offset += read;
        }
        return true;
    }

    private unsafe void Publish(byte[] bgra)
    {
        IntPtr next;
        // Every preloaded frame is a separate allocation, freed only by ClearPreloaded or Dispose.
        if (_preload)
        {
            // Each preloaded frame gets its own allocation: it stays with this class and is freed at the end.
            next = (IntPtr)NativeMemory.Alloc((nuint)_frameBytes);
        }
        else
        {
            // Two buffers alternate: this one is written while the other one is the current frame.
            if (_back == IntPtr.Zero) _back = (IntPtr)NativeMemory.Alloc((nuint)_frameBytes);
            next = _back;
        }

        fixed (byte* src = bgra)
        {
            if (_info.HasAlpha)
                UyvyToNv12.PremultiplyCopy(src, Width * 4, Width, Height, (byte*)next);
            else
            {
                Buffer.MemoryCopy(src, (void*)next, _frameBytes, _frameBytes);
                // In little-endian BGRA the alpha byte is the top byte of each uint.
                var px = (uint*)next;
                for (int i = 0, n = Width * Height; i < n; i++) px[i] |= 0xFF000000u; // without alpha: every pixel opaque
            }
        }

        lock (_sync)
        {
            // Dispose ran during decoding: the frame is not published.
            if (_disposed)
            {
                if (_preload) NativeMemory.Free((void*)next); // nobody else is going to free it
                return;
            }
            if (_preload) _frames.Add(next);
            else _back = _front;
            _front = next;
            _sequence++;
        }
    }

    private unsafe void ClearPreloaded()
    {
        // Drops what an earlier, interrupted preload left behind
        lock (_sync)
        {
            foreach (var pointer in _frames) NativeMemory.Free((void*)pointer);
            _frames.Clear();
            _front = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Stops the child process without ever waiting for it: a blocking <c>WaitForExit</c> here would keep the
    /// thread blocked until the process exits. <c>Kill</c> is enough to end the pipe.
    /// </summary>
    private void KillProcess()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null) return;
        // Errors are ignored: the process may exit between the check and Kill.
        try { if (!process.HasExited) process.Kill(); } catch { }
        try { process.Dispose(); } catch { }
    }

    /// <summary>Hands the current frame to the engine's uploader.</summary>
    public bool Upload(IFrameUploader uploader)
    {
        lock (_sync)
        {
            // Held under the lock so Dispose cannot free the frame during the upload.
            if (_disposed || _front == IntPtr.Zero) return false;
            uploader.UploadBgra(_sequence, _front, Width * 4, Width, Height);
            return true;
        }
    }

    /// <summary>Copies the current frame into a canvas of the output's size.</summary>
    public bool CopyTo(FrameBuffer dest)
    {
        lock (_sync)
        {
            if (_disposed || _front == IntPtr.Zero) return false;
            // Same size copies centered; any other size scales into the canvas.
            if (Width == dest.Width && Height == dest.Height) FrameOps.CopyCentered(_front, Width, Height, Width * 4, dest);
            else FrameOps.ScaleCentered(_front, Width, Height, Width * 4, dest);
            return true;
        }
    }

    public unsafe void Dispose()
    {
        // Stop comes first. If the decode thread outlives the one-second join, it finds _disposed
        // set under the lock and frees its own allocation.
        Stop();
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var pointer in _frames) NativeMemory.Free((void*)pointer);

            // When not preloaded, _front is _back and both could be the same pointer: freeing it by both names is a double free.
            if (!_preload)
            {
                if (_front != IntPtr.Zero) NativeMemory.Free((void*)_front);
                if (_back != IntPtr.Zero && _back != _front) NativeMemory.Free((void*)_back);
            }

            _frames.Clear();
            _front = _back = default;
        }
    }
}
