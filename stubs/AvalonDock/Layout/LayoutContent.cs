// Stand-in for AvalonDock: a content of the layout, the view it hosts and how it shows as a tab.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AvalonDock.Layout;

public abstract class LayoutContent : ILayoutElement, ILayoutNode, INotifyPropertyChanged
{
    private ILayoutContainer? _parent;
    private string _title = "";
    private object? _toolTip;
    private object? _content;
    private bool _canClose = true;
    private bool _canFloat = true;
    private bool _isSelected;
    private bool _isActive;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The key a saved layout finds its view again by.</summary>
    public string ContentId { get; set; } = "";

    public string Title
    {
        get => _title;
        set => Set(ref _title, value ?? "");
    }

    public object? ToolTip
    {
        get => _toolTip;
        set => Set(ref _toolTip, value);
    }

    /// <summary>The view shown while this content is the pane's tab in front.</summary>
    public object? Content
    {
        get => _content;
        set => Set(ref _content, value);
    }

    /// <summary>Offers the close button on the pane's caption.</summary>
    public bool CanClose
    {
        get => _canClose;
        set => Set(ref _canClose, value);
    }

    /// <summary>The stand-in never floats a content; the flag is kept and saved.</summary>
    public bool CanFloat
    {
        get => _canFloat;
        set => Set(ref _canFloat, value);
    }

    /// <summary>True for the tab in front of its pane.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            if (value && _parent is LayoutAnchorablePane pane && this is LayoutAnchorable anchorable)
                pane.Select(anchorable);
            else if (!value && _parent is LayoutAnchorablePane owner && owner.ShownContent == this)
                owner.Select(null);
            else SetSelected(value);
        }
    }

    /// <summary>True for the one content the user works in; activating a content also selects it.</summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            LayoutRoot? root = LayoutTree.RootOf(this);
            if (value)
            {
                if (root?.ActiveContent is { } previous && !ReferenceEquals(previous, this)) previous.SetActive(false);
                if (root is not null) root.ActiveContent = this;
                SetActive(true);
                IsSelected = true;
            }
            else
            {
                if (root is not null && ReferenceEquals(root.ActiveContent, this)) root.ActiveContent = null;
                SetActive(false);
            }
            LayoutTree.Changed(this, structural: false);
        }
    }

    public ILayoutContainer? Parent => _parent;

    internal void SetSelected(bool value)
    {
        if (_isSelected == value) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }

    private void SetActive(bool value)
    {
        if (_isActive == value) return;
        _isActive = value;
        OnPropertyChanged(nameof(IsActive));
    }

    private protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
        LayoutTree.Changed(this, structural: false);
    }

    private protected void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    void ILayoutNode.SetParent(ILayoutContainer? parent) => _parent = parent;

    IEnumerable<ILayoutElement> ILayoutNode.Nodes => [];
}
