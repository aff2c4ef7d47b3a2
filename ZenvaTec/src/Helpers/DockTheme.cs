/*
 * Restyles an AvalonDock DockingManager so its panes use the application's own palette. Apply
 * installs the VS2013 light or dark theme first. It then tightens the tool-window title bar
 * through Thin. Finally, Map copies application brushes over the theme's resource keys in the
 * manager's own resources. Key turns a field name into one of those keys. Calling Apply again
 * re-reads every token, for example after a palette change.
 */
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Themes;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ZenvaTec.Helpers;

public static class DockTheme
{
    /// <summary>
    /// If a token such as PrimaryText is absent or is not a Brush, that key keeps whatever value it
    /// held before.
    /// </summary>
    public static void Apply(DockingManager dock, bool dark)
    {
        dock.Theme = dark ? new Vs2013DarkTheme() : new Vs2013LightTheme();
        // Thin runs after the theme is set, so its title style can be based on the theme's style
        // for AnchorablePaneTitle.
        Thin(dock);

        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.Background, "WindowBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.PanelBorderBrush, "PanelBorder");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.TabBackground, "HeaderBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ControlAccentBrushKey, "FocusBorder");
        // The accent colour key takes a Color, not a brush. It is filled only when FocusBorder is
        // a SolidColorBrush; otherwise the theme's colour stays.
        if (Application.Current.TryFindResource("FocusBorder") is System.Windows.Media.SolidColorBrush focus)
        {
            dock.Resources[AvalonDock.Themes.VS2013.Themes.ResourceKeys.ControlAccentColorKey] = focus.Color;
        }
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowCaptionActiveBackground, "HeaderBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowCaptionActiveText, "PrimaryText");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowCaptionActiveGrip, "HeaderBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowCaptionInactiveBackground, "HeaderBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowCaptionInactiveText, "SecondaryText");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowCaptionInactiveGrip, "HeaderBackground");

        // Builds the caption-button keys by name: 7 per state, so 14 keys. For example, Active
        // plus HoveredGlyph gives ToolWindowCaptionButtonActiveHoveredGlyph, which is mapped to
        // PrimaryText.
        foreach (var state in new[] { "Active", "Inactive" })
        {
            Map(dock, Key("ToolWindowCaptionButton" + state + "Glyph"), "SecondaryText");
            Map(dock, Key("ToolWindowCaptionButton" + state + "HoveredBackground"), "HoverOverlay");
            Map(dock, Key("ToolWindowCaptionButton" + state + "HoveredBorder"), "HoverOverlay");
            Map(dock, Key("ToolWindowCaptionButton" + state + "HoveredGlyph"), "PrimaryText");
            Map(dock, Key("ToolWindowCaptionButton" + state + "PressedBackground"), "PressedOverlay");
            Map(dock, Key("ToolWindowCaptionButton" + state + "PressedBorder"), "PressedOverlay");
            Map(dock, Key("ToolWindowCaptionButton" + state + "PressedGlyph"), "PrimaryText");
        }
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabSelectedActiveBackground, "PanelBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabSelectedActiveText, "PrimaryText");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabSelectedInactiveBackground, "PanelBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabSelectedInactiveText, "PrimaryText");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabUnselectedBackground, "HeaderBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabUnselectedText, "SecondaryText");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabUnselectedHoveredBackground, "RowHover");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.ToolWindowTabUnselectedHoveredText, "PrimaryText");

        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.FloatingToolWindowBackground, "PanelBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.FloatingToolWindowBorder, "PanelBorder");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.FloatingDocumentWindowBackground, "PanelBackground");
        Map(dock, AvalonDock.Themes.VS2013.Themes.ResourceKeys.FloatingDocumentWindowBorder, "PanelBorder");
    }

    /// <summary>
    /// Sets title bars to a height of 22 and a left padding of 2, with smaller, normal-weight title
    /// text.
    /// </summary>
    private static void Thin(DockingManager dock)
    {
        // ??= keeps any title template already set; only an empty one gets this template, which
        // trims long titles with an ellipsis.
        dock.AnchorableTitleTemplate ??= (DataTemplate)XamlReader.Parse("""
            <DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Text='{Binding Title}' FontSize='11.5' FontWeight='Normal' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/></DataTemplate>
            """);
        // Removing the earlier override lets the lookup below find the theme's style. A second
        // Apply then bases the new style on the theme rather than nesting it on the previous one.
        // If no style is found, BasedOn is null.
        dock.Resources.Remove(typeof(AnchorablePaneTitle));

        var title = new Style(typeof(AnchorablePaneTitle), dock.TryFindResource(typeof(AnchorablePaneTitle)) as Style);
        title.Setters.Add(new Setter(FrameworkElement.HeightProperty, 22.0));
        title.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 0, 0)));
        dock.Resources[typeof(AnchorablePaneTitle)] = title;
    }

    /// <summary>
    /// Reads a static field of the VS2013 ResourceKeys class by name. An unknown name makes
    /// GetField return null, and the call throws.
    /// </summary>
    private static object Key(string name) => typeof(AvalonDock.Themes.VS2013.Themes.ResourceKeys)
        .GetField(name).GetValue(null)!;

    /// <summary>
    /// The brush goes into this manager's resources, so the override applies to this DockingManager
    /// rather than the whole application.
    /// </summary>
    private static void Map(DockingManager dock, object key, string token)
    {
        if (Application.Current.TryFindResource(token) is System.Windows.Media.Brush brush)
        {
            dock.Resources[key] = brush;
        }
    }
}
