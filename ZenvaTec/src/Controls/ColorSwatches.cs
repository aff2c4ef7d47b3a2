using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenvaTec.Controls;

/// <summary>Paleta predefinida (como en Zaption): clic en un color lo establece
/// y lo refleja en el HEX. Incluye entrada libre "#RRGGBB" como accesibilidad.
/// </summary>
public sealed class ColorSwatches : StackPanel
{
    /// <summary>
    /// The box text is the only store of the current colour: Rgb reads it back and Set and the
    /// swatches write to it.
    /// </summary>
    private readonly ColorBox _code = new() { Margin = new Thickness(0, 4, 0, 0) };
    public event Action? Changed;

    public ColorSwatches()
    {
        var wrap = new WrapPanel();
        foreach (var (hex, name) in Palette)
        {
            var b = new Button
            {
                Width = 24, Height = 20, Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(0), Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hex)),
                ToolTip = name, Template = SwatchTemplate(),
            };
            // A resource reference rather than a fixed brush, so swatch borders follow the
            // "PanelBorder" resource when it changes.
            b.SetResourceReference(Control.BorderBrushProperty, "PanelBorder");
            // The button has no text content, so screen readers get the colour name from here.
            AutomationProperties.SetName(b, name);
            // Typed entry and swatch clicks end in the same box, so both reach listeners through
            // the one Changed forwarded below.
            b.Click += (_, _) => _code.Value = hex;
            wrap.Children.Add(b);
        }
        Children.Add(wrap);
        Children.Add(_code);
        _code.Changed += () => Changed?.Invoke();
    }

    /// <summary>Color actual como <see cref="Color"/> RGB (sin alfa), o null si el
    /// texto no es válido.</summary>
    public Color? Rgb => ColorBox.TryParse(_code.Value, out var c)
        ? Color.FromRgb(c.R, c.G, c.B) : null;

    /// <summary>Fija el color (p. ej. al abrir el editor).</summary>
    public void Set(Color color) => _code.Value = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>Los swatches son bloques de color planos: sin estilo, el tema oscuro
    /// heredado les pone negro encima del propio color.</summary>
    private static ControlTemplate SwatchTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty,
            new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        // The template keeps only the bordered colour block, and TemplateBinding ties it to the
        // Background and BorderBrush set on each button.
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        return template;
    }

    // Colores usados en broadcast; no tokens de tema: son datos.
    private static readonly (string Hex, string Name)[] Palette =
    {
        ("#FFFFFF", "Blanco"), ("#D9D9D9", "Gris claro"), ("#7F7F7F", "Gris"),
        ("#262626", "Gris oscuro"), ("#000000", "Negro"),
        ("#C62828", "Rojo"), ("#EF6C00", "Naranja"), ("#F9C80E", "Amarillo"),
        ("#2E7D32", "Verde"), ("#1565C0", "Azul"), ("#0D2340", "Azul noche"),
        ("#6A1B9A", "Morado"),
    };
}
