using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

// Un input del programa: un video en vivo (conexión o dispositivo) o un
// archivo de video. Cada uno tiene su clase propia; el mezclador los ve
// por este contrato.
public abstract class InputSource : IFrameSource, IDisposable
{
    private FrameBuffer? _uploadBuffer;

    public abstract bool TryCopyFrame(FrameBuffer dest);

    public abstract void Start();

    public abstract void Stop();

    public InputDefinition Definition
    {
        get;
    }

    public VideoFormat Format
    {
        get;
        private set;
    }

    // Cambia el formato del input al que acepta la salida.
    internal void ApplyFormat(VideoFormat format)
    {
        // OnFormatChanged only runs when the format really changes.
        if (format == Format)
        {
            return;
        }
        Format = format;
        OnFormatChanged();
    }

    protected virtual void OnFormatChanged() { }

    protected Func<long> ClockUs
    {
        get;
    }

    public Guid Id => Definition.Id;
    public string Name => Definition.Name;
    public InputKind Kind => Definition.Kind;

    private InputState _state;
    public InputState State
    {
        get => _state;
        protected set
        {
            // StateChanged fires only on an actual change, on the thread that sets State.
            if (_state == value)
            {
                return;
            }
            _state = value;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? LastError
    {
        get;
        protected set;
    }

    public event EventHandler? StateChanged;

    protected InputSource(InputDefinition definition, VideoFormat format,
        Func<long> clockUs)
    {
        Definition = definition;
        Format     = format;
        ClockUs    = clockUs;

        // Cola de audio de 4 s, con el reloj del input.
        Audio = new TimedAudioQueue(clockUs, 4);
    }

    public virtual bool HasVideo => true;

    public virtual bool HasAlpha => false;

    public virtual bool IsCoverArt => false;

    // En qué caja cae la imagen ('Definition.Layout') y, para la de
    // portada, la caja reducida y centrada según 'CoverSize', o ninguna
    // si no se muestra.
    public InputLayout? ImageLayout
    {
        get
        {
            InputDefinition d = Definition;
            // Only cover art is resized or hidden. Other inputs always use Definition.Layout.
            if (!IsCoverArt)
            {
                return d.Layout;
            }
            if (!d.ShowCover)
            {
                return null;
            }

            // CoverSize is clamped to 0.1..1. Example: 0.5 on a full layout gives the box (0.25,
            // 0.25) with size 0.5 × 0.5.
            double size   = Math.Clamp(d.CoverSize, 0.1, 1.0);
            if (size >= 1)
            {
                return d.Layout;
            }

            return d.Layout with {
                X = d.Layout.X + d.Layout.Width*(1 - size) / 2,
                Y = d.Layout.Y + d.Layout.Height*(1 - size) / 2,
                Width = d.Layout.Width*size,
                Height = d.Layout.Height*size,
            };
        }
    }

    internal virtual bool BuildScene(List<SceneLayer> into, Func<Guid, InputSource?> find)
    {
        return false;
    }

    public virtual PlayPosition Position => PlayPosition.None;

    // Tamaño de la fuente; por defecto, el del formato.
    public virtual (int Width, int Height) SourceSize => (Format.Width, Format.Height);

    public virtual bool UploadFrame(IFrameUploader uploader)
    {
        // Without video, no buffer is allocated and nothing is uploaded.
        if (!HasVideo)
        {
            return false;
        }

        // The buffer is reused across frames and only replaced, after disposing the old one, when
        // the format's size changes.
        if (_uploadBuffer == null || _uploadBuffer.Width != Format.Width || _uploadBuffer.Height != Format.Height)
        {
            _uploadBuffer?.Dispose();
            _uploadBuffer = new FrameBuffer(Format);
        }

        // When no frame is copied, the uploader is not called and false is returned.
        if (!TryCopyFrame(_uploadBuffer))
        {
            return false;
        }
        uploader.UploadBgra(_uploadBuffer.TimestampUs, _uploadBuffer.Data,
            _uploadBuffer.Stride, _uploadBuffer.Width, _uploadBuffer.Height);
        return true;
    }

    // ¿Tiene audio?
    public virtual bool HasAudio => true;

    public TimedAudioQueue Audio {
        get;
        protected set;
    }

    // Lo que el mezclador lee de este input: por defecto, la cola del
    // propio input.
    internal virtual bool ReadAudio(Span<float> dest, long playheadUs)
    {
        // Subclasses can override this to feed the mixer from another source instead of this
        // queue.
        return Audio.Read(dest, playheadUs);
    }

    // Ganancia del fader del editor (no se persiste).
    public float Fader {
        get;
        set;
    } = 1;

    // La ganancia del input en dB, por el fader.
    public float Gain => (float)Math.Pow(10, Definition.GainDb/20) * Fader;

    public bool Muted => Definition.Muted;

    public bool AudioFollowsVideo => Definition.AudioFollowsVideo;

    public bool Cue {
        get;
        set;
    }

    internal MixMinusBus? MixMinus {
        get;
        set;
    }

    public AuxRoute Aux {
        get;
        internal set;
    }

    internal float AppliedGain {
        get;
        set;
    }

    internal LevelAccumulator Levels => _levels;

    private readonly LevelAccumulator _levels = new();

    public AudioLevels TakeLevels()
    {
        return _levels.Take();
    }

    protected void Fail(string message)
    {
        // LastError is set before State, so StateChanged handlers already see the message.
        LastError = message;
        State     = InputState.Error;
    }

    public virtual void Dispose() => Stop();

    public override string ToString() => $"{Name} ({Kind}, {State})";
}
