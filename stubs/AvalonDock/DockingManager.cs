// Stand-in for AvalonDock: the control that shows a layout tree. Panels become grids of rows or
// columns sized by DockWidth/DockHeight with splitters between them; each pane with a visible
// anchorable becomes a PaneView. A change to the tree's structure rebuilds the view; any other change
// refreshes the panes in place.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Themes;
using Keys = AvalonDock.Themes.VS2013.Themes.ResourceKeys;

namespace AvalonDock;

public class DockingManager : Control
{
    private readonly Border _host = new();
    private readonly List<PaneView> _panes = [];
    private LayoutRoot? _layout;
    private Theme? _theme;
    private ResourceDictionary? _themeResources;
    private DataTemplate? _anchorableTitleTemplate;
    private bool _rebuildQueued;

    static DockingManager()
    {
        // Its own style key, for which no theme has a template: the manager hosts its view itself.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));
    }

    public DockingManager()
    {
        _host.SetResourceReference(Border.BackgroundProperty, Keys.Background);
        AddLogicalChild(_host);
        AddVisualChild(_host);
    }

    /// <summary>The layout shown; null shows nothing.</summary>
    public LayoutRoot? Layout
    {
        get => _layout;
        set
        {
            if (ReferenceEquals(_layout, value)) return;
            if (_layout is not null) _layout.Manager = null;
            _layout = value;
            if (value is not null) value.Manager = this;
            QueueRebuild();
        }
    }

    /// <summary>Merges the theme's brushes and caption style into Resources, replacing the previous theme's.</summary>
    public Theme? Theme
    {
        get => _theme;
        set
        {
            if (_themeResources is not null) Resources.MergedDictionaries.Remove(_themeResources);
            _theme = value;
            _themeResources = value?.CreateResources();
            if (_themeResources is not null) Resources.MergedDictionaries.Add(_themeResources);
        }
    }

    /// <summary>Template of the caption text; its DataContext is the anchorable in front.</summary>
    public DataTemplate? AnchorableTitleTemplate
    {
        get => _anchorableTitleTemplate;
        set
        {
            _anchorableTitleTemplate = value;
            foreach (PaneView pane in _panes) pane.Refresh();
        }
    }

    internal Chrome Chrome { get; } = new();

    internal void OnLayoutChanged(bool structural)
    {
        if (structural) QueueRebuild();
        else foreach (PaneView pane in _panes) pane.Refresh();
    }

    /// <summary>Several changes in a row (a new layout, its flags, a new panel) make one rebuild.</summary>
    private void QueueRebuild()
    {
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Rebuild));
    }

    private void Rebuild()
    {
        _rebuildQueued = false;
        // Every view leaves its old pane before any new pane takes it: an element has one parent.
        foreach (PaneView pane in _panes) pane.Detach();
        _panes.Clear();
        _host.Child = _layout is null ? null : Build(_layout.RootPanel);
    }

    private FrameworkElement? Build(ILayoutPanelElement element)
    {
        switch (element)
        {
            case LayoutAnchorablePane pane when pane.Children.Any(c => c.IsVisible):
                PaneView view = new(this, pane);
                _panes.Add(view);
                return view;
            case LayoutPanel panel:
                return Build(panel);
            default:
                return null;
        }
    }

    private Grid? Build(LayoutPanel panel)
    {
        List<(ILayoutPanelElement Model, FrameworkElement View)> parts = [];
        foreach (ILayoutPanelElement child in panel.Children)
            if (Build(child) is { } view) parts.Add((child, view));
        if (parts.Count == 0) return null;

        bool row = panel.Orientation == Orientation.Horizontal;
        Grid grid = new();
        List<DefinitionBase> sizes = [];
        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                GridSplitter splitter = new()
                {
                    ResizeDirection = row ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Transparent,
                    Focusable = false,
                };
                if (row) splitter.Width = 4; else splitter.Height = 4;
                // A drag writes the new shares back into the model, so a saved layout keeps them.
                splitter.DragCompleted += (_, _) => WriteBack(parts, sizes, row);
                Place(grid, splitter, row, new GridLength(1, GridUnitType.Auto));
            }
            (ILayoutPanelElement model, FrameworkElement view) = parts[i];
            sizes.Add(Place(grid, view, row, row ? WidthOf(model) : HeightOf(model)));
        }
        return grid;
    }

    private static DefinitionBase Place(Grid grid, UIElement element, bool row, GridLength size)
    {
        DefinitionBase definition;
        if (row)
        {
            ColumnDefinition column = new() { Width = size, MinWidth = size.IsAuto ? 0 : 40 };
            grid.ColumnDefinitions.Add(column);
            Grid.SetColumn(element, grid.ColumnDefinitions.Count - 1);
            definition = column;
        }
        else
        {
            RowDefinition line = new() { Height = size, MinHeight = size.IsAuto ? 0 : 40 };
            grid.RowDefinitions.Add(line);
            Grid.SetRow(element, grid.RowDefinitions.Count - 1);
            definition = line;
        }
        grid.Children.Add(element);
        return definition;
    }

    private static void WriteBack(List<(ILayoutPanelElement Model, FrameworkElement View)> parts, List<DefinitionBase> sizes, bool row)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            GridLength size = row ? ((ColumnDefinition)sizes[i]).Width : ((RowDefinition)sizes[i]).Height;
            switch (parts[i].Model)
            {
                case LayoutPanel p when row: p.DockWidth = size; break;
                case LayoutPanel p: p.DockHeight = size; break;
                case LayoutAnchorablePane p when row: p.DockWidth = size; break;
                case LayoutAnchorablePane p: p.DockHeight = size; break;
            }
        }
    }

    private static GridLength WidthOf(ILayoutPanelElement element) => element switch
    {
        LayoutPanel p => p.DockWidth,
        LayoutAnchorablePane p => p.DockWidth,
        _ => new GridLength(1, GridUnitType.Star),
    };

    private static GridLength HeightOf(ILayoutPanelElement element) => element switch
    {
        LayoutPanel p => p.DockHeight,
        LayoutAnchorablePane p => p.DockHeight,
        _ => new GridLength(1, GridUnitType.Star),
    };

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? _host : throw new ArgumentOutOfRangeException(nameof(index));

    protected override IEnumerator LogicalChildren => new object[] { _host }.GetEnumerator();

    protected override Size MeasureOverride(Size constraint)
    {
        _host.Measure(constraint);
        return _host.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _host.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
