/*
 * Lets a template field's color be either one of four brand tokens, shown as buttons painted from
 * the current BrandTheme, or a fixed hex color from the ColorSwatches picker. Value holds the
 * token or "#RRGGBB" string. Setting Value pushes the resolved color into the picker under the
 * _setting guard. Changed fires for user picks but not when Value is set from code.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ZenvaTec.Models;
using ZenvaTec.Dialogs;
using static ZenvaTec.Helpers.TemplateRenderer;
namespace ZenvaTec.Controls;

/// <summary>
/// Editor de color de un campo del diseñador de plantillas: la paleta de la emisora
/// (cambia al emitir con ella) y la paleta básica con RGB opcional para acentos fijos.
/// </summary>
public sealed class TemplateDesignColor : StackPanel
{
    /// <summary>Los cuatro colores de marca, con su nota.</summary>
    private static readonly (string Token, string Note)[] Brand =
    {
        ("@primario", "Primario de la emisora"),
        ("@secundario", "Secundario de la emisora"),
        ("@acento", "Acento de la emisora"),
        ("@texto", "Texto de la emisora")
    };
    /// <summary>
    /// Index 0 holds the "Emisora" label added in the constructor, and the brand buttons follow it,
    /// which SetTheme relies on when clearing.
    /// </summary>
    private readonly WrapPanel _brand = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly ColorSwatches _swatches = new();
    private readonly TextBlock _note = new() { FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
    private BrandTheme _theme = new();
    private string _value = "";
    /// <summary>
    /// True only while the Value setter pushes a color into _swatches, so the picker's Changed
    /// handler ignores that echo.
    /// </summary>
    private bool _setting;

    public event System.Action? Changed;

    public TemplateDesignColor()
    {
        _note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
        var label = new TextBlock
        {
            Text = "Emisora", FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4)
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
        _brand.Children.Add(label);
        Children.Add(_brand);
        Children.Add(_swatches);
        Children.Add(_note);
        // A user pick replaces any token with the literal hex color; a null Rgb is ignored and
        // leaves _value unchanged.
        _swatches.Changed += () =>
        {
            if (_setting || _swatches.Rgb is not { } c) return;
            // Two uppercase hex digits per channel: R 255, G 128, B 0 gives "#FF8000".
            _value = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            ShowNote();
            Changed?.Invoke();
        };
    }

    /// <summary>Reconstruye los botones de marca al abrir la plantilla con la paleta de su emisora.</summary>
    public void SetTheme(BrandTheme theme)
    {
        // The theme is read only here and in the Value setter, so a color already shown in the
        // picker is not re-resolved when the theme changes.
        _theme = theme;
        while (_brand.Children.Count > 1) _brand.Children.RemoveAt(1);
        foreach (var (token, note) in Brand)
        {
            var swatch = new Button
            {
                Width = 30, Height = 20, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(0),
                ToolTip = note,
                Background = new SolidColorBrush(ParseColor(token, theme)),
                BorderThickness = new Thickness(1)
            };
            swatch.Template = SwatchTemplate();
            swatch.SetResourceReference(Control.BorderBrushProperty, "PanelBorder");
            AutomationProperties.SetName(swatch, note);
            // The Value setter raises no event, so the click raises Changed itself after storing
            // the token rather than its resolved color.
            swatch.Click += (_, _) => { Value = token; Changed?.Invoke(); };
            _brand.Children.Add(swatch);
        }
    }

    /// <summary>El valor del campo: token «@secundario» o color «#RRGGBB».</summary>
    public string Value
    {
        get => _value;
        set
        {
            _value = value ?? "";
            // Without the guard, if Set raises the picker's Changed, a token such as "@acento"
            // would be overwritten by its hex color.
            _setting = true;
            Color c = ParseColor(_value, _theme);
            _swatches.Set(c);
            _setting = false;
            ShowNote();
        }
    }

    private void ShowNote()
    {
        // Exact token match only: "#FF8000" gives -1, which empties and collapses the note.
        int i = System.Array.FindIndex(Brand, b => b.Token == _value);
        _note.Text = i >= 0 ? Brand[i].Note + " (cambia si la emisora cambia su color)" : "";
        _note.Visibility = i >= 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Plantilla mínima: un recuadro de relleno, sin borde de botón del sistema.</summary>
    private static ControlTemplate SwatchTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // Template bindings let each button's Background carry its brand color and its BorderBrush
        // follow PanelBorder, while thickness and corner radius stay fixed here.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }
}
