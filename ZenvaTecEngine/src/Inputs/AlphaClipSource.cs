using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Entrada de un clip con transparencia (un <c>.mov</c> o <c>.webm</c> con alfa): la decodifica
/// <see cref="AlphaClip"/> por FFmpeg, fuera de VLC. Sin audio.
/// </summary>
public sealed class AlphaClipSource : InputSource
{
    private readonly string _ffmpeg;
    private readonly AlphaClipInfo _info;
    /// <summary>
    /// Built on the first Start and kept across Stop and Start, so a preloaded clip plays again
    /// from memory.
    /// </summary>
    private AlphaClip? _clip;

    public AlphaClipSource(InputDefinition definition, VideoFormat format, Func<long> clockUs,
        string ffmpegPath, AlphaClipInfo info)
        : base(definition, format, clockUs)
    {
        _ffmpeg = ffmpegPath;
        _info = info;
    }

    /// <summary>Tamaño de los cuadros del clip; (0, 0) antes de que exista.</summary>
    public (int Width, int Height) ClipSize => _clip is { } c ? (c.Width, c.Height) : (0, 0);

    public override bool HasAlpha => _clip?.HasAlpha ?? _info.HasAlpha;

    // El audio del archivo no se usa.
    public override bool HasAudio => false;

    public override (int Width, int Height) SourceSize => ClipSize.Width > 0 ? ClipSize : base.SourceSize;

    public override void Start()
    {
        if (_clip is null)
        {
            _clip = new AlphaClip(_ffmpeg, Definition.Source, _info, Definition.Loop, Name);
            _clip.StateChanged += OnClipStateChanged;
        }
        if (State == InputState.Live) return;
        LastError = null;
        // A clip that ended or failed by itself still counts as running until it is stopped.
        _clip.Stop();
        _clip.Start();
        State = InputState.Live;
    }

    /// <summary>From the decoding thread: the clip ended without a loop, or failed.</summary>
    private void OnClipStateChanged()
    {
        if (_clip?.Error is { } error)
        {
            Fail(error);
            EngineLog.Warn($"Entrada «{Name}»: {error}");
        }
        else State = InputState.Ended;
    }

    public override void Stop()
    {
        _clip?.Stop();
        State = InputState.Stopped;
    }

    public override bool UploadFrame(IFrameUploader uploader) => _clip?.Upload(uploader) ?? false;

    public override bool TryCopyFrame(FrameBuffer dest)
    {
        if (_clip is null || !_clip.CopyTo(dest)) return false;
        dest.TimestampUs = ClockUs();
        return true;
    }

    public override void Dispose()
    {
        Stop();
        _clip?.Dispose();
    }
}
