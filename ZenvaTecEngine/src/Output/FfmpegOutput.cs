/*
 * Runs an FFmpeg child process that encodes the engine's program output. Start builds the command
 * line, opens the audio named pipe, launches the process and then subscribes to the engine's video
 * and audio events. Those handlers copy each frame or audio block into bounded queues, and a
 * dedicated thread and a task drain the queues into FFmpeg's standard input and into the pipe.
 * Stop, or an exit FFmpeg makes on its own, detaches the handlers and completes both queues, so
 * the writers finish and close their streams and FFmpeg sees end of input. A resolution change or
 * an unexpected exit is reported through Failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Output;

/// <summary>
/// One recorder/broadcast instance: FFmpeg receives raw NV12 frames through its standard
/// input and raw Float32 stereo audio through a named pipe. Both go through bounded queues,
/// so a lagging FFmpeg drops frames instead of blocking the renderer or the mixer.
/// </summary>
public sealed class FfmpegOutput : IDisposable
{
    private readonly MixEngine _engine;
    private readonly string _ffmpegPath;
    private readonly string _outputArgs;
    private readonly bool _withAudio;
    private readonly bool _withVideo;

    private Process? _process;
    private NamedPipeServerStream? _audioPipe;
    private BlockingCollection<byte[]>? _videoQueue;
    private BlockingCollection<byte[]>? _audioQueue;
    private Thread? _videoWriter;
    private Task? _audioWriter;
    private volatile bool _stopping;
    private int _width, _height;
    private int _formatChangeSignaled;
    private long _framesSent, _framesDropped;

    public FfmpegOutput(MixEngine engine, string ffmpegPath, string outputArgs, string label,
        bool withVideo = true)
    {
        _engine = engine;
        _ffmpegPath = ffmpegPath;
        _outputArgs = outputArgs;
        // Audio is captured only if the engine's audio was already running when this object was
        // built; without it, Start needs video or it throws.
        _withAudio = engine.Audio.IsRunning;
        _withVideo = withVideo;
        Label = label;
    }

    public string Label { get; }
    /// <summary>
    /// False both before Start and after the process has exited.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false };
    public long FramesSent => Interlocked.Read(ref _framesSent);
    public long FramesDropped => Interlocked.Read(ref _framesDropped);
    public string? LastError { get; private set; }

    /// <summary>Called when FFmpeg dies on its own (file locked, codec problem, stream rejected).</summary>
    public event Action<FfmpegOutput, string>? Failed;

    /// <summary>True when the output was stopped to follow an engine resolution change.</summary>
    public bool StoppedForFormatChange => _formatChangeSignaled == 1;

    // Queue depth follows the configured output buffer; audio gets eight times as many blocks.
    private static int VideoQueueFrames => Math.Max(4, EngineTuning.OutputBufferFrames);
    /// <summary>
    /// Example: with OutputBufferFrames at 2 the video queue holds 4 frames and the audio queue 32
    /// blocks; at 10 they hold 10 and 80.
    /// </summary>
    private static int AudioQueueBlocks => VideoQueueFrames * 8;

    /// <summary>
    /// A distinct pipe name per instance lets several outputs run at once without their pipes
    /// colliding.
    /// </summary>
    private readonly string _pipeName = "zenvatec_audio_" + Guid.NewGuid().ToString("N");

    public void Start()
    {
        // Width and height are fixed here; frames of any other size take the restart path in
        // OnProgramFrame.
        var format = _engine.Format;
        _width = format.Width;
        _height = format.Height;

        if (!_withVideo && !_withAudio)
            throw new InvalidOperationException("No hay salida de audio funcionando: no hay nada que grabar.");

        // Raw video has no header, so FFmpeg must be told the pixel format, size and rate; pipe:0
        // makes it read from standard input.
        string videoInput = _withVideo
            ? $"-thread_queue_size 512 -f rawvideo -pix_fmt nv12 -s {format.Width}x{format.Height} -r {format.Fps} " +
              // bt709 tv range tags spare FFmpeg the full/limited guesswork.
              $"-colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -i pipe:0 "
            : "";
        // Larger thread queue for audio, so a slow mux does not starve the pipe drain.
        string audioInput = _withAudio
            ? "-thread_queue_size 1024 -f f32le -ar 48000 -ac 2 -i \\\\.\\pipe\\" + _pipeName + " "
            : "";

        // Inputs come before the caller's output arguments, so with both enabled video is input 0
        // and audio is input 1.
        string args = $"-hide_banner -nostats -loglevel warning {videoInput}{audioInput}{_outputArgs}";

        // The pipe server must exist before FFmpeg starts, because FFmpeg opens the pipe path as a
        // client; it allows one instance, outbound only, with a 1 MiB out buffer.
        if (_withAudio)
            _audioPipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 1 << 20);

        _process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        // LastError keeps the most recent meaningful stderr line so an exit can be explained;
        // blank lines and channel-layout guesses are skipped.
        _process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data) || e.Data.Contains("Guessed Channel Layout"))
                return;
            LastError = e.Data.Trim();
            EngineLog.Warn($"[FFmpeg {Label}] {e.Data}");
        };
        _process.Exited += (_, _) => OnExited();

        EngineLog.Info($"FFmpeg ({Label}): {_ffmpegPath} {args}");
        // Handlers are attached before Start so no exit or stderr line is missed;
        // BeginErrorReadLine is only valid after Start.
        _process.Start();
        _process.BeginErrorReadLine();

        if (_withVideo)
        {
            // Bounded queue: when FFmpeg lags, new frames are dropped instead of stalling
            // the live renderer.
            _videoQueue = new BlockingCollection<byte[]>(VideoQueueFrames);
            _videoWriter = new Thread(VideoWriterLoop) { IsBackground = true, Name = "FFmpeg video (" + Label + ")" };
            _videoWriter.Start();
            // Subscribing last means no frame arrives before the queue and the writer thread
            // exist.
            _engine.Video.ProgramNv12 += OnProgramFrame;
        }

        if (_withAudio)
        {
            _audioQueue = new BlockingCollection<byte[]>(AudioQueueBlocks);
            // The queue is assigned before the task starts, because the loop enumerates it right
            // away.
            _audioWriter = Task.Run(AudioWriterLoop);
            _engine.Audio.Mixed += OnAudioMixed;
        }
    }

    private readonly ConcurrentBag<byte[]> _framePool = new();

    private unsafe void OnProgramFrame(Nv12Frame frame)
    {
        var queue = _videoQueue;
        // Frames are ignored before Start and once Stop has begun.
        if (queue is null || _stopping)
            return;

        // Resolution change mid-recording: raw pipe is locked to one size, tell the controller.
        if (frame.Width != _width || frame.Height != _height)
        {
            // The exchange lets only the first mismatched frame schedule a restart; later ones
            // just return. Stop runs on the thread pool because it can wait up to five seconds and
            // must not hold up the renderer's callback.
            if (Interlocked.Exchange(ref _formatChangeSignaled, 1) == 0)
            {
                EngineLog.Info($"FFmpeg ({Label}): el motor cambió a {frame.Width}x{frame.Height}, se relanza");
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Stop();
                    Failed?.Invoke(this, "cambió la resolución del motor");
                });
            }
            return;
        }

        int size = frame.Bytes;
        // A pooled buffer of the wrong size is dropped and replaced, so after a size change the
        // pool refills with buffers of the new size.
        if (!_framePool.TryTake(out var buffer) || buffer.Length != size)
            buffer = new byte[size];
        fixed (byte* dst = buffer)
            Buffer.MemoryCopy((void*)frame.Data, dst, size, size);

        // TryAdd with no timeout returns false at once when the queue is full.
        if (!queue.TryAdd(buffer))
        {
            // Queue saturated (FFmpeg behind): drop this frame and recycle its buffer.
            Interlocked.Increment(ref _framesDropped);
            _framePool.Add(buffer);
        }
    }

    private void VideoWriterLoop()
    {
        // Writes block on this background thread, so a slow FFmpeg only fills the queue.
        var stream = _process!.StandardInput.BaseStream;
        try
        {
            // Enumeration ends after CompleteAdding only once the queued frames are written, so
            // frames already queued at Stop still reach FFmpeg.
            foreach (var buffer in _videoQueue!.GetConsumingEnumerable())
            {
                stream.Write(buffer, 0, buffer.Length);
                Interlocked.Increment(ref _framesSent);
                // Sent buffers go back to the pool for reuse by the next frame.
                _framePool.Add(buffer);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // FFmpeg closed its input: the Exited handler reports it.
        }
        finally
        {
            // Closing standard input signals end of video, letting FFmpeg finalize the output.
            try { stream.Close(); } catch { }
        }
    }

    private void OnAudioMixed(float[] buffer, int offset, int count)
    {
        var queue = _audioQueue;
        // Blocks are dropped until FFmpeg has connected to the pipe, and also when the queue is
        // full.
        if (queue is null || _stopping || _audioPipe is not { IsConnected: true })
            return;

        // count and offset are in floats: count 1920 gives a 7680-byte block copied from byte
        // offset×4.
        var block = new byte[count * 4]; // Float32 samples
        System.Buffer.BlockCopy(buffer, offset * 4, block, 0, block.Length);
        queue.TryAdd(block);
    }

    private async Task AudioWriterLoop()
    {
        try
        {
            // FFmpeg connects when it opens this input; nothing is written before that.
            await _audioPipe!.WaitForConnectionAsync();
            foreach (var block in _audioQueue!.GetConsumingEnumerable())
                await _audioPipe.WriteAsync(block);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException
            or OperationCanceledException)
        {
            // pipe closed with FFmpeg
        }
        finally
        {
            // The pipe is disposed on every exit path from the loop.
            try { _audioPipe?.Dispose(); } catch { }
        }
    }

    private void OnExited()
    {
        // Detach runs on every exit, so the engine stops calling into a dead output.
        Detach();
        // An exit caused by Stop is expected and is not reported.
        if (_stopping)
            return;

        // Bounded wait before ExitCode is read.
        try { _process?.WaitForExit(2000); } catch { }
        int? code = _process?.ExitCode;
        string reason = $"FFmpeg terminó (código {code}{Meaning(code)})" +
            (LastError is not null ? ": " + LastError : "");
        EngineLog.Warn($"FFmpeg ({Label}) terminó inesperadamente · {reason}");
        Failed?.Invoke(this, reason);
    }

    /// <summary>
    /// Appends a description for a few listed exit codes; any other code, or null, adds nothing.
    /// </summary>
    private static string Meaning(int? code) => code switch
    {
        -22 => ", parámetro inválido",
        -32 => ", tubería cerrada",
        -5 => ", error de entrada/salida",
        -28 => ", disco lleno",
        -1094995529 => ", datos inválidos",
        _ => ""
    };

    private void Detach()
    {
        _engine.Video.ProgramNv12 -= OnProgramFrame;
        _engine.Audio.Mixed -= OnAudioMixed;
        // Completing the queues lets the writer loops end once they drain.
        _videoQueue?.CompleteAdding();
        _audioQueue?.CompleteAdding();
    }

    public void Stop()
    {
        // Repeated calls return immediately; the flag also keeps OnExited from reporting this exit
        // as a failure.
        if (_stopping)
            return;
        _stopping = true;
        Detach();
        // Disposing the pipe ends the audio stream as seen by FFmpeg.
        try { _audioPipe?.Dispose(); } catch { }

        var process = _process;
        if (process is null)
            return;
        try
        {
            // FFmpeg finishes muxing after its input closes: give it time, never hang.
            if (!process.WaitForExit(5000))
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
        // The counters are read after the wait, so they include frames written while FFmpeg was
        // finishing.
        EngineLog.Info($"FFmpeg ({Label}) detenido · {FramesSent} cuadros enviados, {FramesDropped} descartados");
    }

    public void Dispose()
    {
        Stop();
        // Stop comes first, so the process object is released only after the wait or the kill.
        _process?.Dispose();
    }
}
