using System;

namespace ZenvaTec.Models;

/// <summary>
/// Reloj / cuenta regresiva como overlay sobre el vídeo.
/// Modos: Clock (hora actual), Countdown (cuenta atrás), Stopwatch.
/// Se muestra como capa WPF encima de la proyección.
/// </summary>
public class TimerOverlay : ScreenGraphic
{
    /// <summary>Tipo: "Clock" (hora), "Countdown" (regresiva), "Stopwatch".</summary>
    public string Type { get; set; } = "Clock";

    /// <summary>Formato de hora: "HH:mm", "HH:mm:ss", "hh:mm tt".</summary>
    public string Format { get; set; } = "HH:mm:ss";

    /// <summary>Cuenta regresiva hasta fecha/hora (ISO string), solo para countdown.</summary>
    public string CountdownTarget { get; set; } = string.Empty;

    /// <summary>Fuente.</summary>
    public string FontFamily { get; set; } = "Consolas";

    /// <summary>Tamaño de fuente px.</summary>
    public double FontSize { get; set; } = 32;

    /// <summary>Color del texto.</summary>
    public string FontColor { get; set; } = "#FFFFFF";

    /// <summary>Color de fondo.</summary>
    public string BackgroundColor { get; set; } = "#80000000";

    /// <summary>Posición: TopLeft, TopRight, BottomLeft, BottomRight, Center.</summary>
    public string Position { get; set; } = "TopLeft";

    /// <summary>Offset X desde el borde.</summary>
    public int OffsetX { get; set; } = 20;

    /// <summary>Offset Y desde el borde.</summary>
    public int OffsetY { get; set; } = 20;

    /// <summary>
    /// Only the three exact, case-sensitive values get a Spanish label. Anything else is shown as
    /// stored rather than rejected.
    /// </summary>
    public string TypeDisplay => Type switch { "Clock" => "Reloj", "Countdown" => "Cuenta regresiva", "Stopwatch" => "Cronómetro", _ => Type };

    /// <summary>
    /// Same label for Clock, Countdown and Stopwatch. TypeDisplay is what tells the modes apart.
    /// </summary>
    public override string KindName => "Reloj";
}
