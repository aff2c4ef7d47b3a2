// Stand-in for AvalonDock: the element and container contracts of the layout tree, the walk over it
// and the one show strategy ZenvaTec asks for.
namespace AvalonDock.Layout;

/// <summary>Any node of the layout tree; Parent is null for the root and for a detached node.</summary>
public interface ILayoutElement
{
    ILayoutContainer? Parent { get; }
}

/// <summary>A node that holds other nodes.</summary>
public interface ILayoutContainer : ILayoutElement
{
    void RemoveChild(ILayoutElement element);
}

/// <summary>What a LayoutPanel can hold: other panels and anchorable panes.</summary>
public interface ILayoutPanelElement : ILayoutElement
{
}

/// <summary>Where AddToLayout docks a new anchorable.</summary>
public enum AnchorableShowStrategy
{
    /// <summary>A new pane on the right edge of the layout.</summary>
    Right,
}

public static class LayoutElementExtensions
{
    /// <summary>Every node below the element, depth first, hidden anchorables included.</summary>
    public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
    {
        if (element is not ILayoutNode node) yield break;
        foreach (ILayoutElement child in node.Nodes.ToList())
        {
            yield return child;
            foreach (ILayoutElement below in child.Descendents()) yield return below;
        }
    }
}

/// <summary>Tree bookkeeping shared by the stand-in's layout classes.</summary>
internal interface ILayoutNode
{
    void SetParent(ILayoutContainer? parent);
    IEnumerable<ILayoutElement> Nodes { get; }
}

internal static class LayoutTree
{
    internal static LayoutRoot? RootOf(ILayoutElement element)
    {
        while (element.Parent is { } parent) element = parent;
        return element as LayoutRoot;
    }

    /// <summary>
    /// Tells the manager showing the tree that something changed: a structural change (panes,
    /// panels or visibility) rebuilds the view, any other change refreshes the panes in place.
    /// </summary>
    internal static void Changed(ILayoutElement element, bool structural) =>
        RootOf(element)?.Manager?.OnLayoutChanged(structural);

    /// <summary>Takes a node out of the container it was in before it joins another one.</summary>
    internal static void Adopt(ILayoutContainer parent, ILayoutElement child)
    {
        if (child.Parent is { } old && !ReferenceEquals(old, parent)) old.RemoveChild(child);
        ((ILayoutNode)child).SetParent(parent);
    }
}
