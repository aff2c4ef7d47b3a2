using System.Collections.Concurrent;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Output;

/// <summary>
/// Send ZENVATEC's program to NDI, so any NDI receiver on the network consumes it: OBS, TouchDesigner, vMix, etc.
///
/// The low-latency criterion: NDI is a *live* output and a live output must never make the operator wait. Each
/// frame is delivered as soon as it arrives (NDI timecode SYNTHESIZE). If the receiver is slower, ZENVATEC inserts
/// no delay: the frames that cannot be sent are discarded, it never piles up a queue. Audio goes along already
/// mixed, as planar stereo at 48 kHz.
///
/// It only attaches to the program while at least one receiver is connected.
/// </summary>
public sealed class NdiOutput : IDisposable
{
    // Up to 100 blocks of pending audio: one is delivered by the engine per video frame, and if the NDI thread
    // gets slightly behind (GC, lock, EMBER playing) they must not be discarded — their loss is perceived as
    // sudden silence in the receiver. Keeping them costs nothing in latency: NDI delivers each one the same
    // instant it receives it.
    private const int MaxQueuedAudioBlocks = 100;

    private readonly MixEngine _engine;
    /// <summary>
    /// Planar stereo blocks from the engine, trimmed to MaxQueuedAudioBlocks by the producer,
    /// drained in order by the NDI thread.
    /// </summary>
    private readonly ConcurrentQueue<float[]> _audio = new();
    /// <summary>
    /// Auto-reset: the video callback, the audio callback and Stop all signal it, and each signal
    /// releases a single WaitOne.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    private volatile bool _stopping;
    /// <summary>
    /// Only read and written on the NDI thread (Run, CheckReceivers and the finally block), so it
    /// needs no lock.
    /// </summary>
    private bool _attached;

    // The last frame of the program, ready to send. A slot, not a queue: if NDI is slower than the program (or
    // the receiver does not consume any video), the successive frames are discarded here and the playback always
    // sends the current one. That is the difference between being inside the show and showing the recent past.
    private VideoBuffer? _pending;
    /// <summary>
    /// At most one recycled frame buffer, passed between the engine callback and the NDI thread
    /// only through Interlocked; null means the next frame allocates.
    /// </summary>
    private VideoBuffer? _spare;
    private long _framesSent;
    private long _framesDropped;

    public NdiOutput(MixEngine engine, string sourceName)
    {
        _engine = engine;
        // A null, empty or whitespace name falls back to the default; any other name is trimmed.
        SourceName = string.IsNullOrWhiteSpace(sourceName) ? "ZENVATEC (Programa)" : sourceName.Trim();
    }

    /// <summary>The name the source shows in other PCs («MACHINE (Name)»).</summary>
    public string SourceName { get; }

    public NdiState State { get; private set; }

    public int Connections { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>Frames delivered / frames that ZENVATEC had to discard because NDI went slower — the same diagnosis as SRT and RTMP.</summary>
    public long FramesSent => Interlocked.Read(ref _framesSent);
    public long FramesDropped => Interlocked.Read(ref _framesDropped);

    public event Action? Changed;

    /// <summary>NDI Runtime is the free module that anyone installs to be able to send or receive.</summary>
    public static string RuntimeDownloadUrl => NdiRuntime.DownloadUrl;

    public void Start()
    {
        // Start works once: _thread is never cleared, so calling it again, even after Stop, does
        // nothing.
        if (_thread is not null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "NDI (" + SourceName + ")" };
        _thread.Start();
    }

    private void Run()
    {
        // The state follows the text: a problem starting with "Falta" becomes NoRuntime, any
        // other text (a layout mismatch, for example) becomes Failed.
        if (!NdiRuntime.Acquire())
        {
            Problem = NdiRuntime.Problem ?? "Falta NDI Runtime";
            SetState(Problem.StartsWith("Falta") ? NdiState.NoRuntime : NdiState.Failed);
            return;
        }

        // Declared outside the try so the finally block can hand it back; it stays zero if
        // creation fails or throws.
        IntPtr sender = IntPtr.Zero;
        try
        {
            sender = NdiRuntime.CreateSender(SourceName);
            if (sender == IntPtr.Zero)
            {
                Problem = "NDI no pudo crear el emisor";
                EngineLog.Warn($"NDI «{SourceName}»: no se pudo crear el emisor");
                SetState(NdiState.Failed);
                return;
            }

            EngineLog.Info($"NDI: emisor «{SourceName}» creado (aparece en la red como «{Environment.MachineName.ToUpperInvariant()} ({SourceName})»)");
            SetState(NdiState.Ready);

            // Zero makes the first pass query receivers and tally at once.
            long nextReceiverQuery = 0;
            while (!_stopping)
            {
                // How many receivers are listening, and their tally, is asked of NDI once per second: following
                // the receiver count is what turns the output on and off. Polled, not notified
                var now = Environment.TickCount64;
                if (now >= nextReceiverQuery)
                {
                    // Scheduled from now, not from the previous deadline, so a late pass never
                    // triggers catch-up queries.
                    nextReceiverQuery = now + 1000;
                    CheckReceivers(NdiRuntime.Connections(sender));
                    CheckTally(sender);
                }

                if (_attached)
                {
                    SendAudio(sender);
                    SendVideo(sender);
                }

                // Whatever the state: it is woken up as soon as there is something to send, and being off does not compete with the program for the CPU
                _wake.WaitOne(_attached ? 100 : 1000);
            }
        }
        catch (Exception ex)
        {
            Problem = "falló el envío NDI";
            EngineLog.Error($"NDI «{SourceName}»: falló el envío; la salida NDI se apaga (el resto sigue)", ex);
            SetState(NdiState.Failed);
        }
        finally
        {
            // Unsubscribing from the engine and clearing the slots comes before the sender is
            // destroyed and the runtime released.
            Attach(false);
            NdiRuntime.DestroySender(sender);
            NdiRuntime.Release();
            // Only a clean exit from Ready becomes Stopped; Failed and the runtime states stay
            // visible to the operator.
            if (State == NdiState.Ready) SetState(NdiState.Stopped);
            EngineLog.Info($"NDI «{SourceName}» detenido · {FramesSent} cuadros enviados, {FramesDropped} descartados");
        }
    }

    private void CheckReceivers(int connections)
    {
        // An unchanged count logs nothing and raises no event.
        if (connections == Connections) return;
        EngineLog.Info(connections == 0 ? $"NDI «{SourceName}»: sin receptores (deja de enviar)" : $"NDI «{SourceName}»: {connections} receptor(es) conectado(s)");
        Connections = connections;
        // With nobody connected there is nothing to send, and sending just to have it ignored is pure CPU.
        Attach(connections > 0);
        Changed?.Invoke();
    }

    /// <summary>What the receivers say about our program in point of tally: OBS's red indicator, ATEM's, etc.</summary>
    public (bool Program, bool Preview) Tally { get; private set; }

    private void CheckTally(IntPtr sender)
    {
        var t = NdiRuntime.SenderTally(sender);
        // No answer (null) or the same value as before raises nothing.
        if (t is not { } value || value == Tally) return;
        Tally = value;
        EngineLog.Info($"NDI «{SourceName}»: tally de los receptores → {(value.Program ? "PROGRAMA" : value.Preview ? "PREVIO" : "apagado")}");
        Changed?.Invoke();
    }

    private void Attach(bool on)
    {
        if (on == _attached) return;
        _attached = on;
        if (on)
        {
            // The program's video (NV12) and the mixed audio
            _engine.Video.ProgramNv12 += OnProgramFrame;
            _engine.Audio.Mixed += OnAudioMixed;
        }
        else
        {
            _engine.Video.ProgramNv12 -= OnProgramFrame;
            _engine.Audio.Mixed -= OnAudioMixed;
            // A frame still waiting is thrown away rather than counted as dropped, and queued
            // audio goes too, so re-attaching never sends stale material.
            Interlocked.Exchange(ref _pending, null);
            _audio.Clear();
        }
    }

    // --- Video: the frame the engine is going to show, copied off the GPU queue -------------------------------

    private void OnProgramFrame(Nv12Frame frame)
    {
        if (_stopping) return;

        var size = frame.Bytes;
        // Takes the spare if there is one. A missing spare or a size change (new format) allocates
        // instead; NV12 at 1920×1080 is 1920×1080×1.5 = 3,110,400 bytes.
        var buffer = Interlocked.Exchange(ref _spare, null);
        if (buffer?.Data.Length != size) buffer = new VideoBuffer(new byte[size]);

        buffer.Width = frame.Width;
        buffer.Height = frame.Height;
        unsafe
        {
            fixed (byte* destination = buffer.Data)
                Buffer.MemoryCopy((void*)frame.Data, destination, size, size);
        }

        // If the previous one was not picked up, it is counted as dropped and its buffer is reused
        var replaced = Interlocked.Exchange(ref _pending, buffer);
        if (replaced is not null)
        {
            Interlocked.Increment(ref _framesDropped);
            // Recycled only if the spare slot is empty; otherwise the replaced buffer is left to
            // the GC.
            Interlocked.CompareExchange(ref _spare, replaced, null);
        }

        _wake.Set();
    }

    // Same format as the program: NV12 has no opaque conversion, it goes as it is. Timecode SYNTHESIZE marks it
    // as "I don't have one, you decide", so that the NDI clock does not double up on the video engine's one.
    private unsafe void SendVideo(IntPtr sender)
    {
        var buffer = Interlocked.Exchange(ref _pending, null);
        if (buffer is null) return;

        // At least 1, so the frame rate sent is never 0/1.
        var fps = Math.Max(1, _engine.Format.Fps);
        fixed (byte* data = buffer.Data)
        {
            // The stride equals the width because the NV12 luma plane has one byte per pixel and
            // the copy is tightly packed, with no row padding.
            var frame = new NdiRuntime.VideoFrameV2
            {
                XRes = buffer.Width, YRes = buffer.Height, FourCc = NdiRuntime.FourCcNv12,
                FrameRateN = fps, FrameRateD = 1, PictureAspectRatio = 0, FrameFormatType = NdiRuntime.FrameProgressive,
                Timecode = NdiRuntime.TimecodeSynthesize, Data = (IntPtr)data, LineStrideInBytes = buffer.Width,
            };
            NdiRuntime.SendVideo(sender, &frame);
        }
        Interlocked.Increment(ref _framesSent);
        // It goes back to the empty slot only once the call has returned: NDI reads the pointer during the call
        Interlocked.CompareExchange(ref _spare, buffer, null);
    }

    // --- Audio: the mix, already deinterleaved ----------------------------------------------------------------

    private void OnAudioMixed(float[] buffer, int offset, int count)
    {
        if (_stopping) return;

        // Count is interleaved floats, so frames is half of it and an odd trailing sample is
        // ignored. 1920 floats give 960 frames: left in block[0..959], right in block[960..1919].
        var frames = count / 2;
        var block = new float[frames * 2];
        // From interleaved to planar: everything after this is each channel's contiguous readings
        for (var frame = 0; frame < frames; frame++)
        {
            block[frame] = buffer[offset];
            block[frames + frame] = buffer[offset + 1];
            offset += 2;
        }

        _audio.Enqueue(block);
        // Oldest blocks go first. The bound is 100 blocks, about 100 video frames of audio.
        while (_audio.Count > MaxQueuedAudioBlocks && _audio.TryDequeue(out _)) { }
        _wake.Set();
    }

    // Each queued block is sent once, in order. The channel stride is in bytes, as stated below, and the planar
    // blocks are contiguous.
    private unsafe void SendAudio(IntPtr sender)
    {
        while (_audio.TryDequeue(out var block))
        {
            var frames = block.Length / 2;
            // An empty block is skipped rather than sent.
            if (frames == 0) continue;

            fixed (float* data = block)
            {
                // Stride example: 960 frames × 4 bytes = 3840 bytes from the start of the left
                // channel to the start of the right.
                var frame = new NdiRuntime.AudioFrameV2
                {
                    SampleRate = 48000, Channels = 2, Samples = frames,
                    Timecode = NdiRuntime.TimecodeSynthesize, Data = (IntPtr)data, ChannelStrideInBytes = frames * sizeof(float),
                };
                NdiRuntime.SendAudio(sender, &frame);
            }
        }
    }

    private void SetState(NdiState state)
    {
        State = state;
        Changed?.Invoke();
    }

    public void Stop()
    {
        if (_stopping) return;
        _stopping = true;
        _wake.Set();
        // Waits at most one second; if the NDI thread is still inside a call, Stop returns anyway.
        _thread?.Join(1000);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Data is fixed at construction. Width and Height are rewritten for every frame copied into
    /// it.
    /// </summary>
    private sealed class VideoBuffer(byte[] data)
    {
        public byte[] Data => data;
        public int Width;
        public int Height;
    }
}
