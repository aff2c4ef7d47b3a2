// Stand-in for AvalonDock: the two VS2013-like colour themes a DockingManager can take. A theme is a
// resource dictionary merged into the manager's Resources: a brush for every ResourceKeys key, the
// accent colour and the caption style of AnchorablePaneTitle.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AvalonDock.Controls;
using Keys = AvalonDock.Themes.VS2013.Themes.ResourceKeys;

namespace AvalonDock.Themes;

/// <summary>
/// AvalonDock's Theme exposes an abstract GetResourceUri that points at a XAML resource dictionary,
/// and its VS2013 dictionaries style many controls; this stub has no such method, builds a
/// dictionary in code from Palette through CreateResources, and styles only the pane caption.
/// </summary>
public abstract class Theme
{
    /// <summary>Light or dark colour for each key, by the key's field name.</summary>
    private static readonly Dictionary<string, (string Light, string Dark)> Palette = new()
    {
        [nameof(Keys.Background)] = ("#EEEEF2", "#2D2D30"),
        [nameof(Keys.PanelBorderBrush)] = ("#CCCEDB", "#3F3F46"),
        [nameof(Keys.TabBackground)] = ("#EEEEF2", "#2D2D30"),
        [nameof(Keys.ControlAccentBrushKey)] = ("#007ACC", "#007ACC"),
        [nameof(Keys.ToolWindowCaptionActiveBackground)] = ("#007ACC", "#007ACC"),
        [nameof(Keys.ToolWindowCaptionActiveText)] = ("#FFFFFF", "#FFFFFF"),
        [nameof(Keys.ToolWindowCaptionActiveGrip)] = ("#59A8DE", "#59A8DE"),
        [nameof(Keys.ToolWindowCaptionInactiveBackground)] = ("#EEEEF2", "#2D2D30"),
        [nameof(Keys.ToolWindowCaptionInactiveText)] = ("#444444", "#D0D0D0"),
        [nameof(Keys.ToolWindowCaptionInactiveGrip)] = ("#999999", "#46464A"),
        [nameof(Keys.ToolWindowCaptionButtonActiveGlyph)] = ("#FFFFFF", "#FFFFFF"),
        [nameof(Keys.ToolWindowCaptionButtonActiveHoveredBackground)] = ("#52B0EF", "#52B0EF"),
        [nameof(Keys.ToolWindowCaptionButtonActiveHoveredBorder)] = ("#52B0EF", "#52B0EF"),
        [nameof(Keys.ToolWindowCaptionButtonActiveHoveredGlyph)] = ("#FFFFFF", "#FFFFFF"),
        [nameof(Keys.ToolWindowCaptionButtonActivePressedBackground)] = ("#0E6198", "#0E6198"),
        [nameof(Keys.ToolWindowCaptionButtonActivePressedBorder)] = ("#0E6198", "#0E6198"),
        [nameof(Keys.ToolWindowCaptionButtonActivePressedGlyph)] = ("#FFFFFF", "#FFFFFF"),
        [nameof(Keys.ToolWindowCaptionButtonInactiveGlyph)] = ("#444444", "#D0D0D0"),
        [nameof(Keys.ToolWindowCaptionButtonInactiveHoveredBackground)] = ("#F7F7F9", "#3E3E40"),
        [nameof(Keys.ToolWindowCaptionButtonInactiveHoveredBorder)] = ("#F7F7F9", "#3E3E40"),
        [nameof(Keys.ToolWindowCaptionButtonInactiveHoveredGlyph)] = ("#1E1E1E", "#FFFFFF"),
        [nameof(Keys.ToolWindowCaptionButtonInactivePressedBackground)] = ("#007ACC", "#007ACC"),
        [nameof(Keys.ToolWindowCaptionButtonInactivePressedBorder)] = ("#007ACC", "#007ACC"),
        [nameof(Keys.ToolWindowCaptionButtonInactivePressedGlyph)] = ("#FFFFFF", "#FFFFFF"),
        [nameof(Keys.ToolWindowTabSelectedActiveBackground)] = ("#FFFFFF", "#1E1E1E"),
        [nameof(Keys.ToolWindowTabSelectedActiveText)] = ("#0E70C0", "#3399FF"),
        [nameof(Keys.ToolWindowTabSelectedInactiveBackground)] = ("#FFFFFF", "#1E1E1E"),
        [nameof(Keys.ToolWindowTabSelectedInactiveText)] = ("#444444", "#D0D0D0"),
        [nameof(Keys.ToolWindowTabUnselectedBackground)] = ("#EEEEF2", "#2D2D30"),
        [nameof(Keys.ToolWindowTabUnselectedText)] = ("#444444", "#D0D0D0"),
        [nameof(Keys.ToolWindowTabUnselectedHoveredBackground)] = ("#C9DEF5", "#3E3E40"),
        [nameof(Keys.ToolWindowTabUnselectedHoveredText)] = ("#1E1E1E", "#55AAFF"),
        [nameof(Keys.FloatingToolWindowBackground)] = ("#EEEEF2", "#2D2D30"),
        [nameof(Keys.FloatingToolWindowBorder)] = ("#CCCEDB", "#3F3F46"),
        [nameof(Keys.FloatingDocumentWindowBackground)] = ("#EEEEF2", "#2D2D30"),
        [nameof(Keys.FloatingDocumentWindowBorder)] = ("#CCCEDB", "#3F3F46"),
    };

    private protected abstract bool Dark { get; }

    /// <summary>A fresh dictionary for one manager.</summary>
    internal ResourceDictionary CreateResources()
    {
        ResourceDictionary resources = new();
        foreach ((string name, (string light, string dark)) in Palette)
        {
            SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(Dark ? dark : light));
            brush.Freeze();
            resources[typeof(Keys).GetField(name)!.GetValue(null)!] = brush;
        }
        resources[Keys.ControlAccentColorKey] = (Color)ColorConverter.ConvertFromString("#007ACC");
        resources[typeof(AnchorablePaneTitle)] = CaptionStyle();
        return resources;
    }

    /// <summary>
    /// The caption of a pane: its background, text colour and accent line come from the pane, which
    /// takes them from the caption keys of its active or inactive state.
    /// </summary>
    private static Style CaptionStyle()
    {
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        Style style = new(typeof(AnchorablePaneTitle));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(AnchorablePaneTitle)) { VisualTree = border }));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 24.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 0, 0, 0)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        return style;
    }
}

public class Vs2013DarkTheme : Theme
{
    private protected override bool Dark => true;
}

public class Vs2013LightTheme : Theme
{
    private protected override bool Dark => false;
}
