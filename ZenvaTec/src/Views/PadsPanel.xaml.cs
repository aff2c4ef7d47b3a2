/*
 * Shows the pad pages of the main view model's Pads and turns clicks and drops on pads into
 * actions. When the DataContext changes or the control loads, the panel attaches to that
 * PadsViewModel and subscribes to its page events and property changes. On unload it unsubscribes
 * again. The page list and the view model's Page follow each other both ways, and a page with a
 * playing pad gets a marker. Firing and cue preview go straight to the view model; choosing files,
 * renaming, keys and page editing go through PadsController.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Botonera: los botones de la página actual. Clic dispara, Ctrl+clic escucha en el cue y el
/// menú de cada botón lo resuelve <see cref="PadsController"/>. Las teclas rápidas las atiende la
/// ventana principal.
/// </summary>
public partial class PadsPanel : UserControl
{
    /// <summary>
    /// The view model whose events are subscribed, or null while detached; Attach and Detach are
    /// the only code that changes it.
    /// </summary>
    private PadsViewModel? _pads;

    public PadsPanel()
    {
        InitializeComponent();
        // Attach runs on both DataContextChanged and Loaded, so a panel that was unloaded and
        // detached subscribes again when it comes back.
        DataContextChanged += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        Loaded += (_, _) => Attach();
    }

    private PadsController Do => PadsController.For(this);

    private void Attach()
    {
        // Leaves when there is no Pads to show, or when it is the one already attached, so the
        // same handlers are never added twice.
        if ((DataContext as MainViewModel)?.Pads is not { } pads || pads == _pads) return;
        // Drops the handlers of any earlier view model before taking the new one.
        Detach();
        _pads = pads;
        _pads.PagesChanged += ShowPages;
        _pads.PlayingPagesChanged += ShowPages;
        _pads.PropertyChanged += Pads_PropertyChanged;
        ShowPages();
    }

    private void Detach()
    {
        if (_pads == null) return;
        _pads.PagesChanged -= ShowPages;
        _pads.PlayingPagesChanged -= ShowPages;
        _pads.PropertyChanged -= Pads_PropertyChanged;
        _pads = null;
    }

    private void Pads_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Follows a page change made elsewhere. Setting SelectedIndex raises
        // PageList_SelectionChanged, which writes back the same value.
        if (e.PropertyName == nameof(PadsViewModel.Page) && _pads != null) PageList.SelectedIndex = _pads.Page;
    }

    private void ShowPages()
    {
        if (_pads == null) return;
        // A page with a pad still sounding is marked, so it can be found to stop it.
        PageList.ItemsSource = _pads.Pages.Select((name, i) => _pads.IsPagePlaying(i) ? name + "  ▶" : name).ToList();
        // The selection is set again after ItemsSource is replaced with the freshly built names.
        PageList.SelectedIndex = _pads.Page;
    }

    private void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected, for example while the list is being replaced,
        // and it is not copied into Page.
        if (_pads != null && PageList.SelectedIndex >= 0) _pads.Page = PageList.SelectedIndex;
    }

    private static PadViewModel? PadOf(object sender) => (sender as FrameworkElement)?.DataContext as PadViewModel;

    private void Pad_Click(object sender, RoutedEventArgs e)
    {
        if (PadOf(sender) is not { } pad || _pads == null) return;
        // An empty button asks for its file instead of firing nothing.
        if (!pad.HasFile) Do.ChooseFile(pad);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) _pads.Preview(pad);
        else _pads.Trigger(pad);
    }

    private void Pad_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped file is assigned. The event is marked handled even when nothing
        // was assigned.
        if (PadOf(sender) is { } pad && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            Do.Assign(pad, paths[0]);
        e.Handled = true;
    }

    private void PadFile_Click(object sender, RoutedEventArgs e) { if (PadOf(sender) is { } pad) Do.ChooseFile(pad); }
    private void PadRename_Click(object sender, RoutedEventArgs e) { if (PadOf(sender) is { } pad) Do.Rename(pad); }
    private void PadKey_Click(object sender, RoutedEventArgs e) { if (PadOf(sender) is { } pad) Do.ChooseKey(pad); }
    private void PadClear_Click(object sender, RoutedEventArgs e) { if (PadOf(sender) is { } pad) Do.Clear(pad); }

    private void PadLoop_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the pad's current loop setting.
        if (PadOf(sender) is { } pad) _pads?.SetLoop(pad, !pad.Loop);
    }

    private void PadColor_Click(object sender, RoutedEventArgs e)
    {
        // The colour comes from the clicked menu item's Tag.
        if (PadOf(sender) is { } pad && (sender as MenuItem)?.Tag is string color) _pads?.SetColor(pad, color);
    }

    private void AddPage_Click(object sender, RoutedEventArgs e) => Do.AddPage();
    private void RenamePage_Click(object sender, RoutedEventArgs e) => Do.RenamePage(PageList.SelectedIndex);
    private void RemovePage_Click(object sender, RoutedEventArgs e) => Do.RemovePage(PageList.SelectedIndex);
    private void StopAll_Click(object sender, RoutedEventArgs e) => _pads?.StopAll();
}
