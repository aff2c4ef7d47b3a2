using System.Windows;

namespace ZenvaTec.Helpers;

/// <summary>El tamaño de partida de los diálogos, según la pantalla.</summary>
public static class DialogHelper
{
    /// <summary>
    /// A fraction of the work area, kept between the minimum and maximum and never larger than
    /// the work area itself. Example: 0.62 of a 1920-wide area is 1190, within 860..1500.
    /// </summary>
    public static void AutoSize(Window window, double widthFraction, double heightFraction,
        double minWidth, double minHeight, double maxWidth, double maxHeight)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(Math.Clamp(area.Width * widthFraction, minWidth, maxWidth), area.Width);
        window.Height = Math.Min(Math.Clamp(area.Height * heightFraction, minHeight, maxHeight), area.Height);
    }
}
