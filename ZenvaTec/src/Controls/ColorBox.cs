/*
 * A text box for typing a hex colour, with a swatch beside it that shows the parsed colour, or a
 * "?" when the text does not parse. Each text change repaints the swatch before raising Changed,
 * so listeners see the swatch already matching Value. The static TryParse does the checking for
 * both the swatch and IsValid.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenvaTec.Controls;

/// <summary>
/// Caja para escribir el color a mano que deja verlo a la vez: un
/// recuadro con el color que resulta al lado de la #RRGGBB, y si no
/// es válido se ve en vez de no pasar nada.
/// </summary>
public sealed class ColorBox : DockPanel
{
    private readonly TextBox _text;
    private readonly Border _swatch;
    private readonly TextBlock _bad;

    public ColorBox()
    {
        _text = new TextBox { FontFamily = new FontFamily("Consolas") };
        _swatch = new Border
        {
            Width = 26,
            Margin = new Thickness(6, 0, 0, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
        _bad = new TextBlock
        {
            Text = "?",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Bold,
        };
        _swatch.SetResourceReference(Border.BorderBrushProperty, "PanelBorder");
        _bad.SetResourceReference(TextBlock.ForegroundProperty, "DangerText");
        _swatch.Child = _bad;
        // The dock side is set before adding. The swatch goes in first and takes the right edge,
        // and the text box, added last, fills the remaining space.
        DockPanel.SetDock(_swatch, Dock.Right);
        Children.Add(_swatch);
        Children.Add(_text);

        _text.TextChanged += (_, _) =>
        {
            Paint();
            Changed?.Invoke();
        };
        // Paints once at construction, so the empty starting text shows the "?" marker.
        Paint();
    }

    public event Action? Changed;

    public string Value
    {
        // Reading trims spaces so they don't make parsing fail. Writing stores the raw text.
        get => _text.Text.Trim();
        set => _text.Text = value;
    }

    public bool IsValid => TryParse(Value, out _);

    public static bool TryParse(string? text, out Color color)
    {
        color = default;
        // Only forms that start with '#' and have 7 or 9 characters reach the converter, that is
        // #RRGGBB or #AARRGGBB. Colour names such as "Red" and short forms such as "#FFF" return
        // false here.
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith('#'))
        {
            return false;
        }
        if (text.Length is not (7 or 9))
        {
            return false;
        }
        // ConvertFromString throws on bad hex digits such as "#12G456", and the catch turns that
        // into false with color left at default.
        try
        {
            color = (Color)ColorConverter.ConvertFromString(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void Paint()
    {
        // Invalid text leaves the swatch transparent and makes the "?" visible.
        _swatch.Background = TryParse(Value, out var color)
            ? new SolidColorBrush(color)
            : System.Windows.Media.Brushes.Transparent;
        _bad.Visibility = TryParse(Value, out _) ? Visibility.Collapsed : Visibility.Visible;
    }
}
