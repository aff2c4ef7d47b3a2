using System.Diagnostics;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video.Gpu;

namespace ZenvaTec.Engine.Video;

/// <summary>
/// El mezclador de video: los buses de Programa y Previsualización, las transiciones, el fundido
/// a negro, los cuatro canales de superposición y la capa de gráficos. Un hilo arma un
/// <see cref="ComposeJob"/> por cuadro y lo dibuja con el compositor elegido (procesador o placa).
/// </summary>
public sealed class VideoMixer : IDisposable
{
    // Same size as the GPU composer's thumbnail targets: FrameSlot.Publish copies a whole row of
    // the slot, so the slot must not be bigger than what is published.
    private static readonly VideoFormat ThumbFormat = new(384, 216, 30);

    /// <summary>Frames that publish every output after a start, a new format or a composer switch.</summary>
    private const int SettleFrames = 10;

    private const int OverlayChannels = 4;

    public VideoMixer(VideoFormat format, Func<long> clockUs)
    {
        _format = format;
        _clockUs = clockUs;
        _composer = new CpuComposer(format);
        _outputs = new MixerOutputs(format, _composer.MonitorFormat)
        {
            Nv12Subscribers = () => ProgramNv12 != null,
            Nv12Published = frame => ProgramNv12?.Invoke(frame),
        };
        for (int i = 0; i < OverlayChannels; i++) _channels[i] = new Channel();
        // The CPU composer only fills Full, which is then also the monitor.
        ProgramOutput = new SlotSource(() => UsesGpu ? _outputs.Monitor : _outputs.Full);
        ProgramOutputFull = new SlotSource(() => _outputs.Full);
        PreviewOutput = new SlotSource(() => _outputs.Preview);
    }

    public Func<Guid, InputSource?> FindInput { get; init; } = _ => null;

    // ----------------------------------------------------------------- Buses

    /// <summary>The input on air; null is black. During a fade it is still the outgoing input.</summary>
    public InputSource? Program { get { lock (_sync) return _program; } }
    public InputSource? Preview { get { lock (_sync) return _preview; } }
    /// <summary>The input a running fade goes to; null when no fade runs.</summary>
    public InputSource? TransitionTarget { get { lock (_sync) return _to; } }
    /// <summary>The state the last FadeToBlack asked for, set at once while the fade runs.</summary>
    public bool IsFadedToBlack { get { lock (_sync) return _black; } }

    /// <summary>Program, Preview, the transition or the fade to black changed. Raised off the UI thread.</summary>
    public event EventHandler? RoutingChanged;

    /// <summary>The program as tightly packed NV12 at the format size; the data is valid only during the call.</summary>
    public event Action<Nv12Frame>? ProgramNv12;

    /// <summary>Hard take, with no transition. A running fade is dropped.</summary>
    public void SetProgram(InputSource? input)
    {
        lock (_sync)
        {
            _to = null;
            _program = input;
        }
        RaiseRouting();
    }

    public void SetPreview(InputSource? input)
    {
        lock (_sync) _preview = input;
        RaiseRouting();
    }

    /// <summary>Swaps Preview and Program at once. During a fade it lands where the fade would end.</summary>
    public void Cut()
    {
        lock (_sync)
        {
            _to = null;
            (_program, _preview) = (_preview, _program);
        }
        RaiseRouting();
    }

    /// <summary>Swaps Preview and Program with a crossfade; the frame loop ends it.</summary>
    public void Fade(int durationMs)
    {
        bool fade;
        lock (_sync)
        {
            // Nothing to fade to (black on Preview) or no time to do it: a cut.
            fade = durationMs > 0 && _preview is not null;
            if (fade)
            {
                // A fade still running lands first, so the new one starts from its end.
                if (_to is not null) EndFade();
                _to = _preview;
                _fadeStart = Environment.TickCount64;
                _fadeMs = durationMs;
            }
        }
        if (fade) RaiseRouting();
        else Cut();
    }

    /// <summary>Toggles the fade to black: toward black, or back from it, over durationMs.</summary>
    public void FadeToBlack(int durationMs)
    {
        lock (_sync)
        {
            long now = Environment.TickCount64;
            // Starts from wherever a running fade has got to.
            _blackFrom = BlackLevel(now);
            _black = !_black;
            _blackStart = now;
            _blackMs = durationMs;
        }
        RaiseRouting();
    }

    /// <summary>
    /// The audio-follows-video weight: 1 on Program, 1−T for the outgoing and T for the incoming
    /// input of a fade, 0 otherwise.
    /// </summary>
    public float ProgramWeight(InputSource input)
    {
        lock (_sync)
        {
            if (_to is null) return ReferenceEquals(input, _program) ? 1f : 0f;

            float t = Ramp(0, 1, _fadeStart, _fadeMs, Environment.TickCount64);
            float weight = 0;
            if (ReferenceEquals(input, _program)) weight += 1 - t;
            if (ReferenceEquals(input, _to)) weight += t;
            return weight;
        }
    }

    /// <summary>An input leaving the engine: its thumbnail, a fade and the channels that use it go.</summary>
    public void ForgetInput(InputSource input)
    {
        _outputs.ForgetThumbnail(input);
        bool routing = false, overlays = false;
        lock (_sync)
        {
            if (_to is not null && (ReferenceEquals(_to, input) || ReferenceEquals(_program, input)))
            {
                _to = null;
                routing = true;
            }
            foreach (Channel channel in _channels)
                if (ReferenceEquals(channel.Input, input))
                {
                    channel.Set(null, false, 0, 0);
                    overlays = true;
                }
        }
        if (routing) RaiseRouting();
        if (overlays) OverlaysChanged?.Invoke(this, EventArgs.Empty);
    }

    // Called under _sync when a fade has run its time or gives way to another.
    private void EndFade()
    {
        // Preview gets the outgoing input, unless it was loaded with another one during the fade.
        if (ReferenceEquals(_preview, _to)) _preview = _program;
        _program = _to;
        _to = null;
    }

    // ----------------------------------------------------------------- Overlay channels

    /// <summary>The overlay channels 0..3 were loaded, cleared, or put on or off air.</summary>
    public event EventHandler? OverlaysChanged;

    public InputSource? OverlayInput(int channel) { lock (_sync) return _channels[channel].Input; }

    /// <summary>The state asked for last, set at once while its fade runs.</summary>
    public bool OverlayOnAir(int channel) { lock (_sync) return _channels[channel].OnAir; }

    /// <summary>Takes the input off the channel's air if it is on it; otherwise loads it and puts it on air. 0 ms cuts.</summary>
    public void ToggleOverlay(int channel, InputSource input, int durationMs)
    {
        lock (_sync)
        {
            Channel c = _channels[channel];
            long now = Environment.TickCount64;
            if (ReferenceEquals(c.Input, input)) c.Set(input, !c.OnAir, c.Opacity(now), durationMs);
            // Another input in the channel is replaced, and the new one comes in from nothing.
            else c.Set(input, true, 0, durationMs);
        }
        OverlaysChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetOverlayOnAir(int channel, bool onAir, int durationMs)
    {
        lock (_sync)
        {
            Channel c = _channels[channel];
            c.Set(c.Input, onAir, c.Opacity(Environment.TickCount64), durationMs);
        }
        OverlaysChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearOverlay(int channel)
    {
        lock (_sync) _channels[channel].Set(null, false, 0, 0);
        OverlaysChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Puts back a channel saved at the last session, with no transition.</summary>
    public void RestoreOverlay(int channel, InputSource input, bool onAir)
    {
        lock (_sync) _channels[channel].Set(input, onAir, 0, 0);
        OverlaysChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Free images drawn above the channels (moving logos, banners); null clears them.</summary>
    public void SetSprites(OverlaySprite[]? sprites)
    {
        lock (_sync) _sprites = sprites;
    }

    /// <summary>
    /// The graphics layer, premultiplied BGRA at the format size, burnt in above everything but
    /// the fade to black. It is copied, because the caller reuses its buffer; a frame of another
    /// size is dropped and null removes the layer.
    /// </summary>
    public unsafe void SetOverlay(FrameBuffer? frame)
    {
        // Taken under the render lock so a frame never draws a half-copied layer.
        lock (_renderLock)
        {
            if (frame is null)
            {
                _overlayOn = false;
                return;
            }
            if (frame.Width != _format.Width || frame.Height != _format.Height) return;

            if (_overlay is null || _overlay.Frame.Width != frame.Width || _overlay.Frame.Height != frame.Height)
            {
                _overlay?.Frame.Dispose();
                _overlay = new OverlayFrame(new FrameBuffer(frame.Width, frame.Height), new bool[frame.Height]);
            }
            _overlay.Frame.CopyFrom(frame);

            // A row counts when any pixel in it has some alpha.
            int first = -1, last = -1;
            for (int row = 0; row < frame.Height; row++)
            {
                uint* p = (uint*)frame.Data + (long)row * frame.Width;
                bool content = false;
                for (int x = 0; x < frame.Width && !content; x++) content = p[x] >> 24 != 0;
                _overlay.Rows[row] = content;
                if (!content) continue;
                if (first < 0) first = row;
                last = row;
            }
            _overlay.FirstRow = first;
            _overlay.LastRow = last;
            _overlay.Version++;
            _overlayOn = true;
        }
    }

    // ----------------------------------------------------------------- Outputs

    /// <summary>The program at monitor size (full size on the CPU composer).</summary>
    public IFrameSource ProgramOutput { get; }
    public IFrameSource ProgramOutputFull { get; }
    public IFrameSource PreviewOutput { get; }

    /// <summary>The input's own picture at 384×216, renewed while someone reads it.</summary>
    public IFrameSource? ThumbnailOf(InputSource input)
    {
        FrameSlot slot = _outputs.Thumbnail(input, ThumbFormat);
        return new SlotSource(() => slot);
    }

    private sealed class SlotSource(Func<FrameSlot> slot) : IFrameSource
    {
        public VideoFormat Format => slot().Format;
        public bool TryCopyFrame(FrameBuffer dest) => slot().TryCopy(dest);
    }

    // ----------------------------------------------------------------- Composer and frame loop

    public bool UsesGpu => _composer is GpuComposer;
    /// <summary>Why the GPU was asked for and is not composing; null when there is no problem.</summary>
    public string? GpuProblem { get; private set; }
    public string ComposerName => _composer.Name;

    /// <summary>Composes on the GPU if it is there and draws right; otherwise, or when off, on the CPU.</summary>
    public void UseGpu(bool on)
    {
        if (!on && !UsesGpu)
        {
            GpuProblem = null;
            return;
        }

        string? problem = null;
        IComposer next;
        if (on && GpuDevice.TryCreate(out problem) is { } gpu)
        {
            problem = GpuComposer.Verify(gpu);
            if (problem is null) next = new GpuComposer(gpu, _format);
            else
            {
                gpu.Dispose();
                next = new CpuComposer(_format);
            }
        }
        else next = new CpuComposer(_format);

        IComposer old;
        lock (_renderLock)
        {
            old = _composer;
            _composer = next;
            _outputs.Resize(_format, next.MonitorFormat);
            _settle = SettleFrames;
        }
        old.Dispose();
        GpuProblem = problem;

        if (problem is not null) EngineLog.Warn($"Composición del video: sigue en el procesador ({problem})");
        else EngineLog.Info($"Composición del video: {next.Name}");
    }

    public void SetFormat(VideoFormat format)
    {
        lock (_renderLock)
        {
            _format = format;
            _composer.SetFormat(format);
            _outputs.Resize(format, _composer.MonitorFormat);
            // A graphics layer of the old size must not reach the composer; the next one comes at the new size.
            _overlayOn = false;
            _settle = SettleFrames;
        }
    }

    /// <summary>Starts the frame loop; once started, further calls do nothing.</summary>
    public void Start()
    {
        lock (_renderLock)
        {
            if (_thread is not null) return;
            _settle = SettleFrames;
            _thread = new Thread(Run) { IsBackground = true, Name = "ZenvaTec mezclador de video", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }
    }

    private void Run()
    {
        // Absolute schedule at the format's rate; a stall of more than 4 frames restarts it from now.
        var clock = Stopwatch.StartNew();
        double next = 0;
        while (!_stop.IsSet)
        {
            Tick();
            double frameMs = _format.FrameDurationMs;
            next += frameMs;
            double sleep = next - clock.Elapsed.TotalMilliseconds;
            if (sleep > 1) _stop.Wait((int)sleep);
            else if (sleep < -frameMs * 4) next = clock.Elapsed.TotalMilliseconds;
        }
    }

    private void Tick()
    {
        bool ended = false;
        lock (_renderLock)
        {
            try
            {
                ComposeJob job;
                lock (_sync)
                {
                    long now = Environment.TickCount64;
                    float t = 0;
                    if (_to is not null)
                    {
                        t = Ramp(0, 1, _fadeStart, _fadeMs, now);
                        if (t >= 1)
                        {
                            EndFade();
                            ended = true;
                        }
                    }

                    List<OverlaySprite>? channels = null;
                    foreach (Channel c in _channels)
                    {
                        float opacity = c.Opacity(now);
                        if (c.Input is { ImageLayout: { } layout } input && opacity > 0)
                            (channels ??= []).Add(new OverlaySprite(input, layout, opacity));
                    }

                    job = new ComposeJob(
                        _program, _to is null ? null : _program, _to, t, BlackLevel(now),
                        _preview, _overlayOn ? _overlay : null, _clockUs(), FindInput,
                        _sprites, channels?.ToArray());
                }

                _outputs.Settling = _settle > 0;
                if (_settle > 0) _settle--;
                _frameIndex++;

                _composer.Render(in job, _outputs);
                if (_composer is CpuComposer) FillCpuOutputs(in job);
                _lastError = null;
            }
            catch (Exception ex)
            {
                // Logged once per distinct failure; the loop goes on with the next frame.
                if (ex.Message != _lastError) EngineLog.Error("Mezclador de video: falló un cuadro", ex);
                _lastError = ex.Message;
            }
        }
        if (ended) RaiseRouting();
    }

    /// <summary>What the CPU composer leaves out: the preview bus and the thumbnails.</summary>
    private void FillCpuOutputs(in ComposeJob job)
    {
        if (_outputs.Preview.Wanted && job.Preview is { } preview)
            Paint(preview, ref _previewFrame, _outputs.Preview, in job);

        // Thumbnails every third frame, or every frame while the outputs settle.
        if (_frameIndex % 3 == 0 || _outputs.Settling)
            foreach ((InputSource input, FrameSlot slot) in _outputs.WantedThumbnails())
                Paint(input, ref _thumbFrame, slot, in job);
    }

    private void Paint(InputSource input, ref FrameBuffer? frame, FrameSlot slot, in ComposeJob job)
    {
        VideoFormat format = slot.Format;
        if (frame is null || frame.Width != format.Width || frame.Height != format.Height)
        {
            frame?.Dispose();
            frame = new FrameBuffer(format);
        }
        _painter.Paint(input, frame, job.Find);
        frame.TimestampUs = job.TimestampUs;
        // The slot hands back its previous buffer, which the next paint overwrites.
        slot.Swap(ref frame);
    }

    // Called under _sync.
    private float BlackLevel(long now) => Ramp(_blackFrom, _black ? 1 : 0, _blackStart, _blackMs, now);

    private static float Ramp(float from, float to, long startMs, int durationMs, long now) =>
        durationMs <= 0 ? to : from + (to - from) * Math.Clamp((now - startMs) / (float)durationMs, 0f, 1f);

    private void RaiseRouting() => RoutingChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        _stop.Set();
        _thread?.Join();
        lock (_renderLock)
        {
            _composer.Dispose();
            _painter.Dispose();
            _previewFrame?.Dispose();
            _thumbFrame?.Dispose();
            _overlay?.Frame.Dispose();
            _overlayOn = false;
        }
    }

    /// <summary>One overlay channel: its input, the state asked for and the opacity ramp toward it.</summary>
    private sealed class Channel
    {
        public InputSource? Input;
        public bool OnAir;
        private float _from;
        private long _start;
        private int _ms;

        public void Set(InputSource? input, bool onAir, float from, int durationMs)
        {
            Input = input;
            OnAir = onAir;
            _from = from;
            _start = Environment.TickCount64;
            _ms = durationMs;
        }

        public float Opacity(long now) => Ramp(_from, OnAir ? 1 : 0, _start, _ms, now);
    }

    private VideoFormat _format;
    private readonly Func<long> _clockUs;
    private IComposer _composer;
    private readonly MixerOutputs _outputs;
    private readonly CpuScenePainter _painter = new();
    private FrameBuffer? _previewFrame;
    private FrameBuffer? _thumbFrame;
    private OverlayFrame? _overlay;
    private bool _overlayOn;
    private int _settle;
    private long _frameIndex;
    private string? _lastError;
    private Thread? _thread;
    private readonly ManualResetEventSlim _stop = new();
    /// <summary>Held while a frame is composed, and while the composer, format or graphics layer change.</summary>
    private readonly object _renderLock = new();

    // Routing, guarded by _sync.
    private readonly object _sync = new();
    private InputSource? _program;
    private InputSource? _preview;
    private InputSource? _to;
    private long _fadeStart;
    private int _fadeMs;
    private bool _black;
    private float _blackFrom;
    private long _blackStart;
    private int _blackMs;
    private readonly Channel[] _channels = new Channel[OverlayChannels];
    private OverlaySprite[]? _sprites;
}
