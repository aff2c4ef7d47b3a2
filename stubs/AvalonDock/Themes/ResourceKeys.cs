// Stand-in for AvalonDock: the resource keys of the docking chrome. A theme fills them and an app may
// override any of them in the manager's Resources; the stand-in's panes read every brush through them.
using System.Windows;

namespace AvalonDock.Themes.VS2013.Themes;

public static class ResourceKeys
{
    public static readonly ComponentResourceKey Background = Key(nameof(Background));
    public static readonly ComponentResourceKey PanelBorderBrush = Key(nameof(PanelBorderBrush));
    public static readonly ComponentResourceKey TabBackground = Key(nameof(TabBackground));
    public static readonly ComponentResourceKey ControlAccentBrushKey = Key(nameof(ControlAccentBrushKey));
    /// <summary>A Color, not a brush.</summary>
    public static readonly ComponentResourceKey ControlAccentColorKey = Key(nameof(ControlAccentColorKey));

    public static readonly ComponentResourceKey ToolWindowCaptionActiveBackground = Key(nameof(ToolWindowCaptionActiveBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionActiveText = Key(nameof(ToolWindowCaptionActiveText));
    public static readonly ComponentResourceKey ToolWindowCaptionActiveGrip = Key(nameof(ToolWindowCaptionActiveGrip));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveBackground = Key(nameof(ToolWindowCaptionInactiveBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveText = Key(nameof(ToolWindowCaptionInactiveText));
    public static readonly ComponentResourceKey ToolWindowCaptionInactiveGrip = Key(nameof(ToolWindowCaptionInactiveGrip));

    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveGlyph = Key(nameof(ToolWindowCaptionButtonActiveGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredBackground = Key(nameof(ToolWindowCaptionButtonActiveHoveredBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredBorder = Key(nameof(ToolWindowCaptionButtonActiveHoveredBorder));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredGlyph = Key(nameof(ToolWindowCaptionButtonActiveHoveredGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedBackground = Key(nameof(ToolWindowCaptionButtonActivePressedBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedBorder = Key(nameof(ToolWindowCaptionButtonActivePressedBorder));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedGlyph = Key(nameof(ToolWindowCaptionButtonActivePressedGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveGlyph = Key(nameof(ToolWindowCaptionButtonInactiveGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredBackground = Key(nameof(ToolWindowCaptionButtonInactiveHoveredBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredBorder = Key(nameof(ToolWindowCaptionButtonInactiveHoveredBorder));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredGlyph = Key(nameof(ToolWindowCaptionButtonInactiveHoveredGlyph));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedBackground = Key(nameof(ToolWindowCaptionButtonInactivePressedBackground));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedBorder = Key(nameof(ToolWindowCaptionButtonInactivePressedBorder));
    public static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedGlyph = Key(nameof(ToolWindowCaptionButtonInactivePressedGlyph));

    public static readonly ComponentResourceKey ToolWindowTabSelectedActiveBackground = Key(nameof(ToolWindowTabSelectedActiveBackground));
    public static readonly ComponentResourceKey ToolWindowTabSelectedActiveText = Key(nameof(ToolWindowTabSelectedActiveText));
    public static readonly ComponentResourceKey ToolWindowTabSelectedInactiveBackground = Key(nameof(ToolWindowTabSelectedInactiveBackground));
    public static readonly ComponentResourceKey ToolWindowTabSelectedInactiveText = Key(nameof(ToolWindowTabSelectedInactiveText));
    public static readonly ComponentResourceKey ToolWindowTabUnselectedBackground = Key(nameof(ToolWindowTabUnselectedBackground));
    public static readonly ComponentResourceKey ToolWindowTabUnselectedText = Key(nameof(ToolWindowTabUnselectedText));
    public static readonly ComponentResourceKey ToolWindowTabUnselectedHoveredBackground = Key(nameof(ToolWindowTabUnselectedHoveredBackground));
    public static readonly ComponentResourceKey ToolWindowTabUnselectedHoveredText = Key(nameof(ToolWindowTabUnselectedHoveredText));

    /// <summary>The stand-in has no floating windows; these keys are only filled by the themes.</summary>
    public static readonly ComponentResourceKey FloatingToolWindowBackground = Key(nameof(FloatingToolWindowBackground));
    public static readonly ComponentResourceKey FloatingToolWindowBorder = Key(nameof(FloatingToolWindowBorder));
    public static readonly ComponentResourceKey FloatingDocumentWindowBackground = Key(nameof(FloatingDocumentWindowBackground));
    public static readonly ComponentResourceKey FloatingDocumentWindowBorder = Key(nameof(FloatingDocumentWindowBorder));

    private static ComponentResourceKey Key(string name) => new(typeof(ResourceKeys), name);
}
