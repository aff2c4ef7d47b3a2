namespace ZenvaTec.Engine;

/// <summary>
/// Formato del video de salida. El motor mezcla todo a este formato.
/// </summary>
public sealed record VideoFormat(int Width, int Height, int Fps)
{
    public int Stride => Width * 4;
    /// <summary>
    /// Example: Hd1080 gives 1920·4·1080 = 8,294,400 bytes.
    /// </summary>
    public int FrameBytes => Stride * Height;    // BGRA, una fila detrás de otra (sin rellenos)
    /// <summary>
    /// Example: 30 fps gives 33.33 ms.
    /// </summary>
    public double FrameDurationMs => 1000.0 / Fps;

    public static VideoFormat Hd1080 { get; } = new(1920, 1080, 30);
    public static VideoFormat Hd720 { get; } = new(1280, 720, 30);

    public override string ToString() => $"{Width}x{Height}@{Fps}";
}
