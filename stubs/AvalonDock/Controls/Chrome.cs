// Stand-in for AvalonDock: the styles of the pane chrome (caption buttons and tab headers), each brush
// a dynamic reference to a ResourceKeys key so theme and app overrides reach it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Keys = AvalonDock.Themes.VS2013.Themes.ResourceKeys;

namespace AvalonDock.Controls;

/// <summary>
/// Builds the styles and the fallback title template that PaneView assigns; DockingManager makes
/// one set per manager. Caption buttons are 18-pixel transparent buttons whose glyph, background
/// and border colours change on hover and press. Tab headers are padded Borders, and only the
/// unselected style has a hover trigger. The fallback template shows Title as trimmed text. Every
/// colour is a DynamicResourceExtension on a ResourceKeys key, so it is looked up where the style
/// is used and follows later swaps of the merged theme dictionary.
/// </summary>
internal sealed class Chrome
{
    internal Style CaptionButtonActive { get; } = CaptionButton(active: true);
    internal Style CaptionButtonInactive { get; } = CaptionButton(active: false);
    internal Style TabSelectedActive { get; } = Tab(Keys.ToolWindowTabSelectedActiveBackground, Keys.ToolWindowTabSelectedActiveText);
    internal Style TabSelectedInactive { get; } = Tab(Keys.ToolWindowTabSelectedInactiveBackground, Keys.ToolWindowTabSelectedInactiveText);
    internal Style TabUnselected { get; } = Tab(Keys.ToolWindowTabUnselectedBackground, Keys.ToolWindowTabUnselectedText,
        Keys.ToolWindowTabUnselectedHoveredBackground, Keys.ToolWindowTabUnselectedHoveredText);

    /// <summary>Used while the manager has no AnchorableTitleTemplate: the title as plain text.</summary>
    internal DataTemplate TitleText { get; } = MakeTitleText();

    private static Style CaptionButton(bool active)
    {
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        Style style = new(typeof(Button));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
        style.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 18.0));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 18.0));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty,
            new DynamicResourceExtension(active ? Keys.ToolWindowCaptionButtonActiveGlyph : Keys.ToolWindowCaptionButtonInactiveGlyph)));

        Trigger hovered = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hovered.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(
            active ? Keys.ToolWindowCaptionButtonActiveHoveredBackground : Keys.ToolWindowCaptionButtonInactiveHoveredBackground)));
        hovered.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(
            active ? Keys.ToolWindowCaptionButtonActiveHoveredBorder : Keys.ToolWindowCaptionButtonInactiveHoveredBorder)));
        hovered.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(
            active ? Keys.ToolWindowCaptionButtonActiveHoveredGlyph : Keys.ToolWindowCaptionButtonInactiveHoveredGlyph)));
        style.Triggers.Add(hovered);

        Trigger pressed = new() { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(
            active ? Keys.ToolWindowCaptionButtonActivePressedBackground : Keys.ToolWindowCaptionButtonInactivePressedBackground)));
        pressed.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(
            active ? Keys.ToolWindowCaptionButtonActivePressedBorder : Keys.ToolWindowCaptionButtonInactivePressedBorder)));
        pressed.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(
            active ? Keys.ToolWindowCaptionButtonActivePressedGlyph : Keys.ToolWindowCaptionButtonInactivePressedGlyph)));
        style.Triggers.Add(pressed);
        return style;
    }

    private static Style Tab(object background, object text, object? hoveredBackground = null, object? hoveredText = null)
    {
        Style style = new(typeof(Border));
        style.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(8, 2, 8, 3)));
        style.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(background)));
        style.Setters.Add(new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension(text)));
        if (hoveredBackground is not null && hoveredText is not null)
        {
            Trigger hovered = new() { Property = UIElement.IsMouseOverProperty, Value = true };
            hovered.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(hoveredBackground)));
            hovered.Setters.Add(new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension(hoveredText)));
            style.Triggers.Add(hovered);
        }
        return style;
    }

    private static DataTemplate MakeTitleText()
    {
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Layout.LayoutContent.Title)));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return new DataTemplate { VisualTree = text };
    }
}
