// Stand-in for AvalonDock: the root of a layout, the tree a DockingManager shows.
namespace AvalonDock.Layout;

public class LayoutRoot : ILayoutContainer, ILayoutNode
{
    private LayoutPanel _rootPanel;

    public LayoutRoot()
    {
        _rootPanel = new LayoutPanel();
        ((ILayoutNode)_rootPanel).SetParent(this);
    }

    /// <summary>The top panel; every pane and anchorable sits below it.</summary>
    public LayoutPanel RootPanel
    {
        get => _rootPanel;
        set
        {
            if (ReferenceEquals(_rootPanel, value)) return;
            if (ReferenceEquals(_rootPanel.Parent, this)) ((ILayoutNode)_rootPanel).SetParent(null);
            _rootPanel = value ?? new LayoutPanel();
            LayoutTree.Adopt(this, _rootPanel);
            Manager?.OnLayoutChanged(structural: true);
        }
    }

    public ILayoutContainer? Parent => null;

    public void RemoveChild(ILayoutElement element)
    {
        if (ReferenceEquals(element, _rootPanel)) RootPanel = new LayoutPanel();
    }

    /// <summary>The manager showing this layout, set by DockingManager.Layout.</summary>
    internal DockingManager? Manager { get; set; }

    /// <summary>The one content whose IsActive is true, if any.</summary>
    internal LayoutContent? ActiveContent { get; set; }

    void ILayoutNode.SetParent(ILayoutContainer? parent) { }

    IEnumerable<ILayoutElement> ILayoutNode.Nodes => [_rootPanel];
}
