namespace ZenvaTec.Models;

/// <summary>
/// Logo de la emisora sobre el programa. Position es TopLeft, TopRight, BottomLeft, BottomRight o
/// Center; OffsetX/OffsetY son píxeles desde los bordes de esa esquina (desde el centro en Center).
/// </summary>
public class LogoOverlay : ScreenGraphic
{
    public override string KindName => "Logo";

    public string FilePath { get; set; } = string.Empty;

    public string Position { get; set; } = "TopRight";

    public int Width { get; set; } = 100;

    /// <summary>0 keeps the image's aspect ratio.</summary>
    public int Height { get; set; }

    public int OffsetX { get; set; } = 96;

    public int OffsetY { get; set; } = 54;

    public double Opacity { get; set; } = 1.0;

    public int ZIndex { get; set; } = 10;
}
