// Stand-in for AvalonDock: a tool panel that can be hidden and shown again in its pane.
using System.Windows;

namespace AvalonDock.Layout;

public class LayoutAnchorable : LayoutContent
{
    private bool _canHide = true;
    private bool _canAutoHide = true;
    private bool _canMove = true;
    private bool _canDockAsTabbedDocument = true;
    private bool _isVisible = true;

    /// <summary>Offers the hide button on the pane's caption.</summary>
    public bool CanHide
    {
        get => _canHide;
        set => Set(ref _canHide, value);
    }

    /// <summary>The stand-in has no auto-hide side bars; the flag is kept and saved.</summary>
    public bool CanAutoHide
    {
        get => _canAutoHide;
        set => Set(ref _canAutoHide, value);
    }

    /// <summary>The stand-in never drags a panel elsewhere; the flag is kept and saved.</summary>
    public bool CanMove
    {
        get => _canMove;
        set => Set(ref _canMove, value);
    }

    /// <summary>The stand-in has no document area; the flag is kept and saved.</summary>
    public bool CanDockAsTabbedDocument
    {
        get => _canDockAsTabbedDocument;
        set => Set(ref _canDockAsTabbedDocument, value);
    }

    /// <summary>False once hidden; a hidden anchorable stays in its pane until shown again.</summary>
    public bool IsVisible => _isVisible;

    public void Show() => SetVisible(true);

    public void Hide() => SetVisible(false);

    /// <summary>
    /// Docks the anchorable in a new pane on the right edge of the manager's layout; a layout whose
    /// top panel is not a row is first wrapped in one.
    /// </summary>
    public void AddToLayout(DockingManager manager, AnchorableShowStrategy strategy)
    {
        LayoutRoot root = manager.Layout ??= new LayoutRoot();
        LayoutPanel row = root.RootPanel;
        if (row.Orientation != System.Windows.Controls.Orientation.Horizontal)
        {
            LayoutPanel wrap = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            root.RootPanel = wrap;
            wrap.Children.Add(row);
            row = wrap;
        }
        // The new pane takes about a fifth of the row: a quarter of the star weight already there.
        double weights = row.Children.Sum(c => c switch
        {
            LayoutPanel p when p.DockWidth.IsStar => p.DockWidth.Value,
            LayoutAnchorablePane p when p.DockWidth.IsStar => p.DockWidth.Value,
            _ => 0,
        });
        LayoutAnchorablePane pane = new() { DockWidth = new GridLength(weights > 0 ? weights / 4 : 1, GridUnitType.Star) };
        _isVisible = true;
        pane.Children.Add(this);
        row.Children.Add(pane);
    }

    /// <summary>Sets the saved hidden state while a layout is read, before anything shows it.</summary>
    internal void RestoreVisible(bool visible) => _isVisible = visible;

    private void SetVisible(bool visible)
    {
        if (_isVisible == visible) return;
        _isVisible = visible;
        if (!visible && IsActive) IsActive = false;
        OnPropertyChanged(nameof(IsVisible));
        (Parent as LayoutAnchorablePane)?.Normalize();
        LayoutTree.Changed(this, structural: true);
    }
}
