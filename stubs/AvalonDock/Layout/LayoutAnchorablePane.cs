// Stand-in for AvalonDock: a pane shows its visible anchorables as tabs, one of them selected.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

namespace AvalonDock.Layout;

public class LayoutAnchorablePane : ILayoutPanelElement, ILayoutContainer, ILayoutNode
{
    private ILayoutContainer? _parent;
    private LayoutAnchorable? _selected;

    public LayoutAnchorablePane()
    {
        Children.CollectionChanged += OnChildrenChanged;
    }

    /// <summary>Width share in a horizontal parent panel.</summary>
    public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);

    /// <summary>Height share in a vertical parent panel.</summary>
    public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);

    public ObservableCollection<LayoutAnchorable> Children { get; } = [];

    /// <summary>Index in Children of the tab in front; -1 when there is none.</summary>
    public int SelectedContentIndex
    {
        get => _selected is null ? -1 : Children.IndexOf(_selected);
        set => Select(value >= 0 && value < Children.Count ? Children[value] : null);
    }

    public ILayoutContainer? Parent => _parent;

    public void RemoveChild(ILayoutElement element)
    {
        if (element is LayoutAnchorable child) Children.Remove(child);
    }

    /// <summary>The selected anchorable if it is visible, else none.</summary>
    internal LayoutAnchorable? ShownContent => _selected is { IsVisible: true } ? _selected : null;

    /// <summary>Puts one child in front and keeps every child's IsSelected in step.</summary>
    internal void Select(LayoutAnchorable? content)
    {
        _selected = content;
        foreach (LayoutAnchorable child in Children) child.SetSelected(ReferenceEquals(child, content));
        LayoutTree.Changed(this, structural: false);
    }

    /// <summary>
    /// After a child is added, removed, hidden or shown: a selection that is gone or hidden moves to
    /// the first visible child. With no visible child the selection stays as it is.
    /// </summary>
    internal void Normalize()
    {
        LayoutAnchorable? keep = _selected is not null && Children.Contains(_selected) ? _selected : null;
        if (keep is not { IsVisible: true }) keep = Children.FirstOrDefault(c => c.IsVisible) ?? keep;
        Select(keep);
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (LayoutAnchorable old in e.OldItems ?? Array.Empty<LayoutAnchorable>())
        {
            if (ReferenceEquals(old.Parent, this) && !Children.Contains(old))
            {
                ((ILayoutNode)old).SetParent(null);
                old.SetSelected(false);
            }
        }
        foreach (LayoutAnchorable added in e.NewItems ?? Array.Empty<LayoutAnchorable>())
            LayoutTree.Adopt(this, added);
        Normalize();
        LayoutTree.Changed(this, structural: true);
    }

    void ILayoutNode.SetParent(ILayoutContainer? parent) => _parent = parent;

    IEnumerable<ILayoutElement> ILayoutNode.Nodes => Children;
}
