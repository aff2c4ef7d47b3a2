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

    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActiveGlyph = Key(nameof(ToolWindowCaptionButtonActiveGlyph));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredBackground = Key(nameof(ToolWindowCaptionButtonActiveHoveredBackground));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredBorder = Key(nameof(ToolWindowCaptionButtonActiveHoveredBorder));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActiveHoveredGlyph = Key(nameof(ToolWindowCaptionButtonActiveHoveredGlyph));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedBackground = Key(nameof(ToolWindowCaptionButtonActivePressedBackground));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedBorder = Key(nameof(ToolWindowCaptionButtonActivePressedBorder));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonActivePressedGlyph = Key(nameof(ToolWindowCaptionButtonActivePressedGlyph));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveGlyph = Key(nameof(ToolWindowCaptionButtonInactiveGlyph));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredBackground = Key(nameof(ToolWindowCaptionButtonInactiveHoveredBackground));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredBorder = Key(nameof(ToolWindowCaptionButtonInactiveHoveredBorder));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactiveHoveredGlyph = Key(nameof(ToolWindowCaptionButtonInactiveHoveredGlyph));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedBackground = Key(nameof(ToolWindowCaptionButtonInactivePressedBackground));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedBorder = Key(nameof(ToolWindowCaptionButtonInactivePressedBorder));
    internal static readonly ComponentResourceKey ToolWindowCaptionButtonInactivePressedGlyph = Key(nameof(ToolWindowCaptionButtonInactivePressedGlyph));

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
