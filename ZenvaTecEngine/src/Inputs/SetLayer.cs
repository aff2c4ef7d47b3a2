namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Una capa del set. Con <see cref="IsEmpty"/> (sin archivo) es un cuadro de reserva.
/// </summary>
/// <param name="CropX0">left del recorte de la imagen-fuente, 0..1.</param>
/// <param name="CropY0">top del recorte de la imagen-fuente, 0..1.</param>
/// <param name="CropX1">right del recorte de la imagen-fuente, 0..1.</param>
/// <param name="CropY1">bottom del recorte de la imagen-fuente, 0..1.</param>
/// <param name="UvMap">Plantilla UV opcional (vídeo o imagen) de la capa.</param>
public sealed record SetLayer(
    string Name,
    string File,
    double X, double Y,
    double ZoomX, double ZoomY,
    double RotateX, double RotateY, double RotateZ,
    double CropX0, double CropY0, double CropX1, double CropY1,
    bool Dynamic,
    string? UvMap = null)
{
    /// <summary>
    /// File holds the element's trimmed text, so a layer whose text is only whitespace also counts
    /// as empty and becomes a reserve box.
    /// </summary>
    public bool IsEmpty => File.Length == 0;

    /// <summary>
    /// Video is recognised only by extension, compared without case. The file itself is not opened
    /// here.
    /// </summary>
    private static readonly string[] VideoExtensions =
        { ".mp4", ".mov", ".mpg", ".mpeg", ".avi", ".wmv", ".mkv", ".m4v", ".ts", ".webm" };

    /// <summary>
    /// An empty File has no extension, so a reserve box is never a video.
    /// </summary>
    public bool IsVideo => VideoExtensions.Contains(Path.GetExtension(File), StringComparer.OrdinalIgnoreCase);

    /// <summary>Girada en X o en Y: el motor la dibuja de frente.</summary>
    public bool HasPerspective => RotateX != 0 || RotateY != 0;

    /// <summary>
    /// Posición visible entre −1,0 y 1,0 a rectángulo 0,0-1,1 (lo que usa el mezclador).
    /// </summary>
    public InputLayout ToLayout() => new()
    {
        X = 0.5 + X / 2 - ZoomX / 2,
        Y = 0.5 - Y / 2 - ZoomY / 2,             // Y hacia arriba → coordenada 0..1 con Y hacia abajo
        Width = ZoomX,
        Height = ZoomY,
        CropLeft = Math.Clamp(CropX0, 0, 1),
        CropTop = Math.Clamp(CropY0, 0, 1),
        CropRight = Math.Clamp(1 - CropX1, 0, 1),
        CropBottom = Math.Clamp(1 - CropY1, 0, 1),
        Fit = LayoutFit.Stretch,                  // el zoom manda el tamaño, no el aspecto
        // RotateZ viene en radianes; el mezclador la quiere en grados.
        Rotation = RotateZ * 180.0 / Math.PI,
    };
}

/// <summary>
/// Una toma guardada: posición/zoom de la cámara virtual. Cambiar de toma es cambiar
/// de posición + zoom.
/// </summary>
public sealed record SetShot(
    string Name,
    double X, double Y,
    double ZoomX, double ZoomY,
    double RotateX, double RotateY, double RotateZ)
{
    /// <summary>Giro en cualquier eje: la toma se aproxima acercando y corriendo, sin girar.</summary>
    public bool HasRotation => RotateX != 0 || RotateY != 0 || RotateZ != 0;
}
