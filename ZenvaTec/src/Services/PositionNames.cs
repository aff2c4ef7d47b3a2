/*
 * Turns a position key into its Spanish label for display.
 */
namespace ZenvaTec.Services;

/// <summary>La palabra de un lugar, en español.</summary>
public static class PositionNames
{
    /// <summary>
    /// Matching is exact and case-sensitive. "Upper" and "Top" share one label, and any other
    /// string, such as "topleft", comes back unchanged.
    /// </summary>
    public static string Of(string position) => position switch
    {
        "TopLeft" => "Arriba izquierda",
        "TopRight" => "Arriba derecha",
        "BottomLeft" => "Abajo izquierda",
        "BottomRight" => "Abajo derecha",
        "Center" => "Centro",
        "LowerThird" => "Zócalo",
        "Upper" or "Top" => "Arriba",
        "Bottom" => "Abajo",
        "Left" => "Izquierda",
        "Right" => "Derecha",
        _ => position,
    };
}
