using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZenvaTec.Models;

/// <summary>Plantilla editable (campos a rellenar).</summary>
public sealed class TitleTemplate
{
    public bool BuiltIn { get; set; }                     // si no, vive en TitleTemplates (papelera)
    public double DurationSec { get; set; }
    /// <summary>
    /// XamlPath is not serialized, so a template loaded from JSON reports false here until the path
    /// is set again at runtime.
    /// </summary>
    [JsonIgnore] public bool IsXaml => !string.IsNullOrEmpty(XamlPath); // plantilla XAML del diseñador
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = "Plantilla";
    public string Category { get; set; } = "Zócalos";     // Bugs/fondos/Zócalos/Crawl/PieFoto/Ganador

    // Modelo dual de plantilla = recrea un .gtzip de vMix a partir de los componentes de su
    // entorno gráfico. Si la plantilla trae Elementos, el motor escribe
    // esos elementos directamente; la tabla Campo→Elemento de abajo manda solo en las
    // plantillas antiguas. Así editar un valor es cambiar el texto de UN elemento, sin
    // adivinar de qué objeto del SVG viene. Sin campos la plantilla no saca caja de edición.
    public List<TemplateField> Fields { get; set; } = new();
    public List<TemplateElement> Elements { get; set; } = new();

    public string AnimationIn { get; set; } = "SlideUp";   // SlideUp/SlideDown/SlideLeft/SlideRight/Fade/Scale/None
    public string AnimationOut { get; set; } = "Fade";
    /// <summary>
    /// Length of the in and out animations in milliseconds.
    /// </summary>
    public int AnimationMs { get; set; } = 400;
    /// <summary>
    /// Neither path is saved. Both must be rebuilt after every load, because they are absolute
    /// paths on this machine.
    /// </summary>
    [JsonIgnore] public string XamlPath { get; set; } = string.Empty;   // ruta absoluta del .xaml
    [JsonIgnore] public string ThumbnailPath { get; set; } = string.Empty;
}

/// <summary>
/// One editable value of a template. Kind is a free string and nothing here checks it against the
/// listed values.
/// </summary>
public sealed class TemplateField
{
    public string Key { get; set; } = string.Empty;       // Mayúsculas; se usa como {{KEY}} en el XAML
    public string Label { get; set; } = string.Empty;
    public string Default { get; set; } = string.Empty;
    public string Kind { get; set; } = "Text";            // Text / Color / Image / Boolean / List / Number
    public bool Multiline { get; set; }
}

/// <summary>
/// Componente gráfico de la plantilla: forma, imagen o texto con valores directos.
/// El color puede ser un valor fijo o una referencia del tema de marca (@primario,
/// @acento, @secundario, @texto) que el motor resuelve en cada render.
/// </summary>
public sealed class TemplateElement
{
    public string Kind { get; set; } = "Rect";            // Rect / Gradient / Ellipse / Polygon / Image / Text
    /// <summary>
    /// Uniqueness is not enforced by this class.
    /// </summary>
    public string Name { get; set; } = string.Empty;      // Nombre único del objeto (p. ej. Cuadro, Titular)
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// A new element starts as a 400 × 80 box at the origin.
    /// </summary>
    public double W { get; set; } = 400;
    public double H { get; set; } = 80;
    public int Z { get; set; }
    /// <summary>
    /// 1 is fully opaque and 0 is invisible.
    /// </summary>
    public double Opacity { get; set; } = 1d;
    /// <summary>
    /// Defaults to the brand theme reference, so a new shape follows the theme's primary colour
    /// unless a hex value is set.
    /// </summary>
    public string Fill { get; set; } = "@primario";       // Color de relleno (@tema o hex)
    /// <summary>
    /// Empty unless the element is a gradient.
    /// </summary>
    public string Fill2 { get; set; } = string.Empty;      // Segundo color del degradado (@tema o hex)
    public double GradientAngle { get; set; }             // Grados (0 = horizontal)
    public double CornerRadius { get; set; }
    public string Stroke { get; set; } = string.Empty;     // Color del contorno (en vMix se pinta como borde de la celda)
    public double StrokeWidth { get; set; }
    public double Skew { get; set; }                       // Grados de inclinación horizontal (cuña)
    public string ImagePath { get; set; } = string.Empty;  // Ruta de la imagen si es fija
    /// <summary>
    /// Takes the image from a field's value when the title is played. ImagePath covers the fixed
    /// case.
    /// </summary>
    public string ImageField { get; set; } = string.Empty; // Campo (FOTO) del que saca la imagen si se rotula
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 40;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    /// <summary>
    /// Defaults to the theme's text colour, not a fixed hex.
    /// </summary>
    public string Color { get; set; } = "@texto";         // Color del texto (@tema o hex)
    public string Align { get; set; } = "Left";            // Left / Center / Right
    public string VAlign { get; set; } = "Center";         // Top / Center / Bottom
    /// <summary>
    /// On by default. Long text is shrunk rather than overflowing the box.
    /// </summary>
    public bool ShrinkToFit { get; set; } = true;          // Reducir fuente si no cabe en la caja
    public bool UpperCase { get; set; }
    public int DelayMs { get; set; }                       // Retardo de entrada en ms
}

/// <summary>Tema de marca commercial-grade: colores y logotipo aplicados a plantillas y «ganador».</summary>
public sealed class BrandTheme
{
    /// <summary>
    /// Plain #RRGGBB hex strings, with no alpha in the defaults.
    /// </summary>
    public string Primary { get; set; } = "#C8102E";      // Color principal (por defecto, rojo bandera)
    public string Secondary { get; set; } = "#0D2340";    // Color secundario (azul marino)
    public string Accent { get; set; } = "#FFC400";       // Color acento (oro)
    public string Text { get; set; } = "#FFFFFF";          // Texto sobre los colores
    public string LogoPath { get; set; } = string.Empty;   // Logotipo PNG/JPG (opcional)
    public string FontFamily { get; set; } = "Segoe UI";    // Tipografía de marca
}
