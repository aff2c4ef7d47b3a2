// Stand-in for AvalonDock: a panel lays out its children side by side (Horizontal) or stacked
// (Vertical), each child taking its DockWidth or DockHeight share.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock.Layout;

public class LayoutPanel : ILayoutPanelElement, ILayoutContainer, ILayoutNode
{
    private ILayoutContainer? _parent;
    private Orientation _orientation = Orientation.Horizontal;

    public LayoutPanel()
    {
        Children.CollectionChanged += OnChildrenChanged;
    }

    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            if (_orientation == value) return;
            _orientation = value;
            LayoutTree.Changed(this, structural: true);
        }
    }

    /// <summary>Width share in a horizontal parent panel; the splitters write the dragged size back.</summary>
    public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);

    /// <summary>Height share in a vertical parent panel; the splitters write the dragged size back.</summary>
    public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);

    public ObservableCollection<ILayoutPanelElement> Children { get; } = [];

    public ILayoutContainer? Parent => _parent;

    public void RemoveChild(ILayoutElement element)
    {
        if (element is ILayoutPanelElement child) Children.Remove(child);
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (ILayoutPanelElement old in e.OldItems ?? Array.Empty<ILayoutPanelElement>())
            if (ReferenceEquals(old.Parent, this) && !Children.Contains(old)) ((ILayoutNode)old).SetParent(null);
        foreach (ILayoutPanelElement added in e.NewItems ?? Array.Empty<ILayoutPanelElement>())
            LayoutTree.Adopt(this, added);
        LayoutTree.Changed(this, structural: true);
    }

    void ILayoutNode.SetParent(ILayoutContainer? parent) => _parent = parent;

    IEnumerable<ILayoutElement> ILayoutNode.Nodes => Children;
}
