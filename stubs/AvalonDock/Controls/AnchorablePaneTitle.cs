// Stand-in for AvalonDock: the caption bar on top of each anchorable pane. Its look comes from the
// implicit style the theme (or the app) puts under typeof(AnchorablePaneTitle); without one it shows
// its content as a plain ContentControl would.
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock.Controls;

public class AnchorablePaneTitle : ContentControl
{
    static AnchorablePaneTitle()
    {
        FocusableProperty.OverrideMetadata(typeof(AnchorablePaneTitle), new FrameworkPropertyMetadata(false));
    }
}
