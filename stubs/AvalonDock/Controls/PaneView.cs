// Stand-in for AvalonDock: how one LayoutAnchorablePane shows on screen. A caption (AnchorablePaneTitle)
// with the front tab's title and its hide/close buttons, the front tab's view, and a strip of tab
// headers at the bottom when more than one anchorable is visible.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using AvalonDock.Layout;
using Keys = AvalonDock.Themes.VS2013.Themes.ResourceKeys;

namespace AvalonDock.Controls;

/// <summary>
/// Draws one LayoutAnchorablePane as a Border with a caption bar, the front anchorable's view and a
/// tab strip at the bottom. DockingManager creates it in Rebuild, calls Refresh on non-structural
/// layout changes and calls Detach before dropping it. Refresh takes ShownContent, or else the
/// first visible child, as the front anchorable, and restyles the chrome by whether that anchorable
/// is active. It rebinds the body only when the front anchorable changes, and rebuilds the headers
/// only when the list of visible children differs. The strip shows only with two or more. A click
/// or keyboard focus activates the front anchorable, and a header click activates its own. Unlike
/// AvalonDock, the caption has only hide and close buttons, with no auto-hide pin.
/// </summary>
internal sealed class PaneView : Border
{
    private readonly DockingManager _manager;
    private readonly LayoutAnchorablePane _pane;
    private readonly AnchorablePaneTitle _caption = new();
    private readonly ContentPresenter _title = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Rectangle _grip = new() { Height = 5, Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _hide;
    private readonly Button _close;
    private readonly Border _tabStrip = new();
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
    private readonly Border _bodyBackground = new();
    private readonly ContentControl _body = new()
    {
        Focusable = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    private readonly List<(LayoutAnchorable Content, Border Header)> _headers = [];
    private LayoutAnchorable? _shown;

    internal PaneView(DockingManager manager, LayoutAnchorablePane pane)
    {
        _manager = manager;
        _pane = pane;
        BorderThickness = new Thickness(1);
        SetResourceReference(BorderBrushProperty, Keys.PanelBorderBrush);

        _hide = CaptionButton("\u2212", "Ocultar", () => _shown?.Hide());
        _close = CaptionButton("\u2715", "Cerrar", () => _shown?.Parent?.RemoveChild(_shown));
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(_hide);
        buttons.Children.Add(_close);
        DockPanel bar = new();
        DockPanel.SetDock(buttons, Dock.Right);
        DockPanel.SetDock(_title, Dock.Left);
        bar.Children.Add(buttons);
        bar.Children.Add(_title);
        bar.Children.Add(_grip);
        _caption.Content = bar;

        _tabStrip.Child = _tabs;
        _tabStrip.SetResourceReference(BackgroundProperty, Keys.TabBackground);
        _bodyBackground.Child = _body;

        DockPanel layout = new();
        DockPanel.SetDock(_caption, Dock.Top);
        DockPanel.SetDock(_tabStrip, Dock.Bottom);
        layout.Children.Add(_caption);
        layout.Children.Add(_tabStrip);
        layout.Children.Add(_bodyBackground);
        Child = layout;

        // Clicking or tabbing into a pane makes its front anchorable the active one.
        PreviewMouseDown += (_, _) => Activate();
        PreviewGotKeyboardFocus += (_, _) => Activate();
        Refresh();
    }

    /// <summary>Brings chrome, front view and tab headers in step with the pane's model.</summary>
    internal void Refresh()
    {
        LayoutAnchorable? shown = _pane.ShownContent ?? _pane.Children.FirstOrDefault(c => c.IsVisible);
        bool active = shown?.IsActive == true;

        _caption.SetResourceReference(Control.BackgroundProperty, active ? Keys.ToolWindowCaptionActiveBackground : Keys.ToolWindowCaptionInactiveBackground);
        _caption.SetResourceReference(Control.ForegroundProperty, active ? Keys.ToolWindowCaptionActiveText : Keys.ToolWindowCaptionInactiveText);
        _caption.SetResourceReference(Control.BorderBrushProperty, active ? Keys.ControlAccentBrushKey : Keys.ToolWindowCaptionInactiveBackground);
        _grip.SetResourceReference(Shape.FillProperty, active ? Keys.ToolWindowCaptionActiveGrip : Keys.ToolWindowCaptionInactiveGrip);
        _hide.Style = _close.Style = active ? _manager.Chrome.CaptionButtonActive : _manager.Chrome.CaptionButtonInactive;
        _hide.Visibility = shown?.CanHide == true ? Visibility.Visible : Visibility.Collapsed;
        _close.Visibility = shown?.CanClose == true ? Visibility.Visible : Visibility.Collapsed;
        _title.ContentTemplate = _manager.AnchorableTitleTemplate ?? _manager.Chrome.TitleText;
        _title.Content = shown;
        _caption.ToolTip = shown?.ToolTip;
        _bodyBackground.SetResourceReference(BackgroundProperty,
            active ? Keys.ToolWindowTabSelectedActiveBackground : Keys.ToolWindowTabSelectedInactiveBackground);

        if (!ReferenceEquals(_shown, shown))
        {
            // The view follows the anchorable's Content, so clearing Content releases it at once.
            BindingOperations.ClearBinding(_body, ContentControl.ContentProperty);
            _body.Content = null;
            if (shown is not null)
                _body.SetBinding(ContentControl.ContentProperty, new Binding(nameof(LayoutContent.Content)) { Source = shown });
            _shown = shown;
        }

        List<LayoutAnchorable> visible = _pane.Children.Where(c => c.IsVisible).ToList();
        if (!visible.SequenceEqual(_headers.Select(h => h.Content)))
        {
            _tabs.Children.Clear();
            _headers.Clear();
            foreach (LayoutAnchorable content in visible)
            {
                Border header = Header(content);
                _headers.Add((content, header));
                _tabs.Children.Add(header);
            }
        }
        _tabStrip.Visibility = visible.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        foreach ((LayoutAnchorable content, Border header) in _headers)
        {
            header.Style = !ReferenceEquals(content, shown) ? _manager.Chrome.TabUnselected
                : active ? _manager.Chrome.TabSelectedActive : _manager.Chrome.TabSelectedInactive;
        }
    }

    /// <summary>Lets go of the hosted view before the manager drops this pane.</summary>
    internal void Detach()
    {
        BindingOperations.ClearBinding(_body, ContentControl.ContentProperty);
        _body.Content = null;
        _title.Content = null;
        _shown = null;
    }

    private void Activate()
    {
        if (_shown is { IsActive: false } shown) shown.IsActive = true;
    }

    private static Border Header(LayoutAnchorable content)
    {
        TextBlock text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayoutContent.Title)) { Source = content });
        Border header = new() { Child = text };
        header.SetBinding(ToolTipProperty, new Binding(nameof(LayoutContent.ToolTip)) { Source = content });
        header.MouseLeftButtonDown += (_, e) =>
        {
            content.IsActive = true;
            e.Handled = true;
        };
        return header;
    }

    private static Button CaptionButton(string glyph, string toolTip, Action click)
    {
        Button button = new() { Content = glyph, ToolTip = toolTip };
        button.Click += (_, _) => click();
        return button;
    }
}
