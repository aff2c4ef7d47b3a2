using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Fuente de imagen fija (logo, placa): un cuadro BGRA que se entrega siempre,
/// escalado al tamaño de la salida. Si la imagen tiene alpha (PNG), la
/// compositora la mezcla como cualquier otra capa.
/// </summary>
internal sealed class StillImageSource : InputSource
{
    /// <summary>
    /// Fixed for the life of the source.
    /// </summary>
    private readonly bool _hasAlpha;

    /// <summary>Constructor interno: arma su propia definición de tipo imagen.</summary>
    public StillImageSource(FrameBuffer image, bool hasAlpha, string name,
        VideoFormat format, Func<long> clockUs)
        : base(new InputDefinition { Name = name, Kind = InputKind.Image }, format, clockUs)
    {
        Image = image;
        _hasAlpha = hasAlpha;
        // Live from construction, because there is nothing to open. Start and Stop do nothing.
        State = InputState.Live;
    }

    public StillImageSource(InputDefinition definition, FrameBuffer image, VideoFormat format, Func<long> clockUs)
        : base(definition, format, clockUs)
    {
        Image = image;
        // This constructor always reports alpha.
        _hasAlpha = true;
        State = InputState.Live;
    }

    public FrameBuffer Image { get; }
    public override bool HasAudio => false;
    public override bool HasAlpha => _hasAlpha;
    public override (int Width, int Height) SourceSize => (Image.Width, Image.Height);

    public override unsafe bool TryCopyFrame(FrameBuffer dest)
    {
        // Centrada; se reescala si el logo no mide lo mismo que el formato
        // de salida.
        FrameOps.ScaleCentered(Image.Data, Image.Width, Image.Height, Image.Stride, dest);
        return true;
    }

    public override unsafe bool UploadFrame(IFrameUploader uploader)
    {
        // Una textura BGRA fija: el número de cuadro es siempre el mismo.
        uploader.UploadBgra(sequence: 1, Image.Data, Image.Stride, Image.Width, Image.Height);
        return true;
    }

    public override void Start() { }
    public override void Stop() { }

    /// <summary>
    /// The source owns the image and frees it here.
    /// </summary>
    public override void Dispose() => Image.Dispose();
}
