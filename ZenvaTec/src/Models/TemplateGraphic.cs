using System.Collections.Generic;

namespace ZenvaTec.Models;

/// <summary>
/// Plantilla gráfica (MOGRT-like) en XAML o vMix GT: rotulador, lower-thirds, backgrounds.
/// Los campos editables definen las {{FIELDS}} del XAML.
/// </summary>
public class TemplateGraphic : ScreenGraphic
{
    /// <summary>ID de la plantilla en el registro.</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>Pares campo → valor para sustituir en el XAML.</summary>
    public Dictionary<string, string> Values { get; set; } = new();

    /// <summary>Duración en segundos (0 = indefinida).</summary>
    public double DurationSec { get; set; }

    /// <summary>
    /// Fixed label for this graphic type. It does not vary with TemplateId or Values.
    /// </summary>
    public override string KindName => "Plantilla";
}
