namespace ZenvaTec.Models;

/// <summary>
/// Marquesina/ticker texto deslizante como overlay sobre el vídeo.
/// Se muestra como capa gráfica WPF encima de la proyección; no toca el audio
/// ni la reproducción.
/// Para show de grafismos: overlays tipo ticker con texto.
/// </summary>
public class TickerOverlay : ScreenGraphic
{
    /// <summary>Texto que se desliza.</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>Fuente de la marquesina.</summary>
    public string FontFamily { get; set; } = "Segoe UI";

    /// <summary>Tamaño de fuente en px.</summary>
    public double FontSize { get; set; } = 26;

    /// <summary>Color de texto (Hex #RRGGBB).</summary>
    public string FontColor { get; set; } = "#FFFFFF";

    /// <summary>Color de fondo de la franja (Hex con alpha #AARRGGBB).</summary>
    public string BackgroundColor { get; set; } = "#CC000000";

    /// <summary>Posición en pantalla: Top, Center, Bottom.</summary>
    public string Position { get; set; } = "Bottom";

    /// <summary>Alto de la franja en px.</summary>
    public int Height { get; set; } = 50;

    /// <summary>Velocidad del scroll en px/s.</summary>
    public double ScrollSpeed { get; set; } = 80;

    /// <summary>Dirección: RightToLeft o LeftToRight.</summary>
    public string Direction { get; set; } = "RightToLeft";

    /// <summary>¿Repetir en bucle?</summary>
    public bool IsLoop { get; set; } = true;

    /// <summary>Duración en segundos (0 = indefinida).</summary>
    public double DurationSec { get; set; }

    /// <summary>¿Está habilitado/visible?</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Vista previa del texto (truncado).</summary>
    public string PreviewText
    {
        // Keeps the first 60 characters plus "...", so 75 characters of content show as 63.
        // Content of 60 characters or fewer is shown unchanged.
        get => Content.Length > 60 ? Content[..60] + "..." : Content;
    }

    /// <summary>
    /// Fixed label for every ticker, whatever its Position or Direction.
    /// </summary>
    public override string KindName => "Marquesina";
}
