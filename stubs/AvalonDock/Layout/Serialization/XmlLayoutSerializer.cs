// Stand-in for AvalonDock: saves a manager's layout tree to an XML file and reads it back, letting the
// caller hand each anchorable its view again (or drop it) while the file is read.
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

public class XmlLayoutSerializer
{
    private static readonly GridLengthConverter Lengths = new();
    private readonly DockingManager _manager;

    public XmlLayoutSerializer(DockingManager manager) => _manager = manager;

    /// <summary>Raised for each anchorable read from the file, before the layout is shown.</summary>
    public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

    /// <summary>Writes panels (orientation and sizes), panes and anchorables (by ContentId, with title and hidden state).</summary>
    public void Serialize(string filepath)
    {
        LayoutRoot root = _manager.Layout ?? throw new InvalidOperationException("No layout to save.");
        new XDocument(new XElement(nameof(LayoutRoot), Write(root.RootPanel))).Save(filepath);
    }

    /// <summary>
    /// Reads a file written by Serialize. Each anchorable goes through LayoutSerializationCallback:
    /// a cancelled one is left out, the others get the Content the handler set. Then the manager
    /// shows the new layout. A file that is not such a layout throws.
    /// </summary>
    public void Deserialize(string filepath)
    {
        XElement top = XDocument.Load(filepath).Root ?? throw new InvalidDataException("Empty layout file.");
        // Only the stub's own format is read. A file saved by AvalonDock's serializer, whose
        // LayoutRoot holds RootPanel, side and floating-window elements, throws here.
        if (top.Name.LocalName != nameof(LayoutRoot) || top.Elements().Count() != 1
            || Read(top.Elements().Single()) is not LayoutPanel panel)
            throw new InvalidDataException("The file holds no LayoutRoot with one LayoutPanel.");

        LayoutRoot root = new() { RootPanel = panel };
        foreach (LayoutAnchorable anchorable in root.Descendents().OfType<LayoutAnchorable>().ToList())
        {
            LayoutSerializationCallbackEventArgs args = new(anchorable, anchorable.Content);
            LayoutSerializationCallback?.Invoke(this, args);
            if (args.Cancel) anchorable.Parent?.RemoveChild(anchorable);
            else anchorable.Content = args.Content;
        }
        _manager.Layout = root;
    }

    private static XElement? Write(ILayoutPanelElement element)
    {
        switch (element)
        {
            case LayoutPanel panel:
                List<XElement> children = panel.Children.Select(Write).OfType<XElement>().ToList();
                return children.Count == 0 ? null : new XElement(nameof(LayoutPanel),
                    new XAttribute(nameof(LayoutPanel.Orientation), panel.Orientation),
                    Size(nameof(LayoutPanel.DockWidth), panel.DockWidth),
                    Size(nameof(LayoutPanel.DockHeight), panel.DockHeight),
                    children);
            case LayoutAnchorablePane pane when pane.Children.Count > 0:
                return new XElement(nameof(LayoutAnchorablePane),
                    Size(nameof(LayoutAnchorablePane.DockWidth), pane.DockWidth),
                    Size(nameof(LayoutAnchorablePane.DockHeight), pane.DockHeight),
                    new XAttribute(nameof(LayoutAnchorablePane.SelectedContentIndex), pane.SelectedContentIndex),
                    pane.Children.Select(a => new XElement(nameof(LayoutAnchorable),
                        new XAttribute(nameof(a.ContentId), a.ContentId),
                        new XAttribute(nameof(a.Title), a.Title),
                        new XAttribute(nameof(a.IsVisible), a.IsVisible),
                        new XAttribute(nameof(a.CanHide), a.CanHide),
                        new XAttribute(nameof(a.CanClose), a.CanClose),
                        new XAttribute(nameof(a.CanFloat), a.CanFloat),
                        new XAttribute(nameof(a.CanMove), a.CanMove),
                        new XAttribute(nameof(a.CanAutoHide), a.CanAutoHide),
                        new XAttribute(nameof(a.CanDockAsTabbedDocument), a.CanDockAsTabbedDocument))));
            default:
                return null;
        }
    }

    private static ILayoutPanelElement Read(XElement element)
    {
        switch (element.Name.LocalName)
        {
            case nameof(LayoutPanel):
                LayoutPanel panel = new()
                {
                    Orientation = Enum.Parse<Orientation>(Text(element, nameof(LayoutPanel.Orientation))),
                    DockWidth = Size(element, nameof(LayoutPanel.DockWidth)),
                    DockHeight = Size(element, nameof(LayoutPanel.DockHeight)),
                };
                foreach (XElement child in element.Elements()) panel.Children.Add(Read(child));
                return panel;
            case nameof(LayoutAnchorablePane):
                LayoutAnchorablePane pane = new()
                {
                    DockWidth = Size(element, nameof(LayoutAnchorablePane.DockWidth)),
                    DockHeight = Size(element, nameof(LayoutAnchorablePane.DockHeight)),
                };
                foreach (XElement child in element.Elements())
                {
                    if (child.Name.LocalName != nameof(LayoutAnchorable))
                        throw new InvalidDataException($"Unexpected <{child.Name.LocalName}> in a pane.");
                    LayoutAnchorable anchorable = new()
                    {
                        ContentId = Text(child, nameof(LayoutAnchorable.ContentId)),
                        Title = (string?)child.Attribute(nameof(LayoutAnchorable.Title)) ?? "",
                        CanHide = Flag(child, nameof(LayoutAnchorable.CanHide)),
                        CanClose = Flag(child, nameof(LayoutAnchorable.CanClose)),
                        CanFloat = Flag(child, nameof(LayoutAnchorable.CanFloat)),
                        CanMove = Flag(child, nameof(LayoutAnchorable.CanMove)),
                        CanAutoHide = Flag(child, nameof(LayoutAnchorable.CanAutoHide)),
                        CanDockAsTabbedDocument = Flag(child, nameof(LayoutAnchorable.CanDockAsTabbedDocument)),
                    };
                    // A hidden anchorable stays in its pane in this stub. AvalonDock instead moves
                    // hidden anchorables into the root's Hidden list.
                    anchorable.RestoreVisible(Flag(child, nameof(LayoutAnchorable.IsVisible)));
                    pane.Children.Add(anchorable);
                }
                pane.SelectedContentIndex = (int?)element.Attribute(nameof(LayoutAnchorablePane.SelectedContentIndex)) ?? 0;
                pane.Normalize();
                return pane;
            default:
                throw new InvalidDataException($"Unexpected <{element.Name.LocalName}> in a layout.");
        }
    }

    private static XAttribute Size(string name, GridLength value) =>
        new(name, Lengths.ConvertToInvariantString(value)!);

    private static GridLength Size(XElement element, string name) =>
        element.Attribute(name) is { } a
            ? (GridLength)Lengths.ConvertFromInvariantString(a.Value)!
            : new GridLength(1, GridUnitType.Star);

    private static string Text(XElement element, string name) =>
        (string?)element.Attribute(name) ?? throw new InvalidDataException($"<{element.Name.LocalName}> lacks {name}.");

    /// <summary>A flag that is missing reads as true, the default of every flag written here.</summary>
    private static bool Flag(XElement element, string name) =>
        element.Attribute(name) is not { } a || bool.Parse(a.Value);
}

public class LayoutSerializationCallbackEventArgs : CancelEventArgs
{
    internal LayoutSerializationCallbackEventArgs(LayoutContent model, object? content)
    {
        Model = model;
        Content = content;
    }

    /// <summary>The anchorable read from the file; the handler may change its ContentId, Title and ToolTip.</summary>
    public LayoutContent Model { get; }

    /// <summary>The view the anchorable hosts once the layout is shown.</summary>
    public object? Content { get; set; }
}
