/*
 * Drives the grid of the active playlist: keyboard shortcuts, the context menu, row dragging and
 * file drops. The rows acted on come from the grid's selection, and the list comes from the view
 * model's active document. Copy fills the clipboard list shared through vm.Lists, and Paste
 * inserts copies of it after the selected row. A drag starts once the pointer moves past the
 * system distance from where the button went down, and it carries a TrackDrag. On drop, rows from
 * the same list are reordered step by step. Rows from another list are copied, or moved with
 * Shift, and files go to the controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.Dialogs;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// La playlist: las pestañas de listas y la grilla de la lista activa. Las acciones van a
/// <see cref="PlaylistController"/>, al view model o a <see cref="AuxController"/>.
/// </summary>
public partial class PlaylistPanel : UserControl
{
    /// <summary>
    /// Where the left button went down, in grid coordinates. It is null when no drag is pending and
    /// is cleared as soon as a drag starts.
    /// </summary>
    private Point? _dragFrom;

    public PlaylistPanel()
    {
        InitializeComponent();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;
    private PlaylistController Do => PlaylistController.For(this);
    private PlaylistDocument? Doc => Vm?.Lists.Active;

    /// <summary>La pista elegida en la grilla (objetivo del cue y de lo que se inserta).</summary>
    public PlaylistItem? SelectedTrack => Tracks.SelectedItem as PlaylistItem;

    /// <summary>
    /// A new list on each call, so callers keep the rows that were selected at that moment.
    /// </summary>
    private List<PlaylistItem> Selected => Tracks.SelectedItems.OfType<PlaylistItem>().ToList();

    /// <summary>Escucha la pista elegida en el cue. False si no hay una pista de archivo elegida.</summary>
    public bool CueSelected()
    {
        // Only a file row with a path can be cued.
        if (SelectedTrack is not { EntryKind: PlaylistEntryKind.File } track || string.IsNullOrEmpty(track.FilePath)) return false;
        CueController.For(this).Listen(track.FilePath);
        return true;
    }

    // En otra pestaña, la pista pasa al aire con su lista.
    private void Tracks_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedTrack is { } track) Do.PlayList(Doc, track, true);
    }

    private void Tracks_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // With Alt held, WPF reports the arrow in SystemKey.
        switch (e.Key == Key.System ? e.SystemKey : e.Key)
        {
            case Key.Delete: Remove(); break;
            case Key.Enter: if (SelectedTrack is { } t) Do.PlayList(Doc, t, true); break;
            case Key.Space when ctrl: CueSelected(); break;
            case Key.C when ctrl: Copy(); break;
            // Cut copies first and then removes, because Remove takes the rows out of the list.
            case Key.X when ctrl: Copy(); Remove(); break;
            case Key.V when ctrl: Paste(); break;
            case Key.Up when alt: Move(up: true); break;
            case Key.Down when alt: Move(up: false); break;
            // Any other key is left unhandled, so the grid's own handling still applies.
            default: return;
        }
        e.Handled = true;
    }

    private void Remove()
    {
        if (Doc is not { } doc || Selected is not { Count: > 0 } rows) return;
        doc.Service.RemoveMany(rows);
    }

    private void Copy()
    {
        if (Vm is not { } vm) return;
        // The clipboard is emptied and then filled with the selected rows. Paste passes them to
        // InsertCopies.
        vm.Lists.Clipboard.Clear();
        vm.Lists.Clipboard.AddRange(Selected);
    }

    private void Paste()
    {
        if (Doc is not { } doc || Vm is not { } vm || vm.Lists.Clipboard.Count == 0) return;
        // Inserts after the selected row: a row at index 3 gives 4. With no selection, null is
        // passed.
        int? at = SelectedTrack is { } t ? doc.Items.IndexOf(t) + 1 : null;
        doc.Service.InsertCopies(vm.Lists.Clipboard, at);
    }

    private void Move(bool up)
    {
        if (Doc is not { } doc || SelectedTrack is not { } track) return;
        if (up) doc.Service.MoveUp(track); else doc.Service.MoveDown(track);
        // Selecting and scrolling to the row again lets repeated Alt+Up or Alt+Down keep moving
        // the same row.
        Tracks.SelectedItem = track;
        Tracks.ScrollIntoView(track);
    }

    // ── menú ────────────────────────────────────────────────────────────────

    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        // The check marks show the state of the single selected row.
        MnuRepeat.IsChecked = SelectedTrack?.RepeatThis == true;
        MnuSkip.IsChecked = SelectedTrack?.IsSkipped == true;
        MnuNoNormalize.IsChecked = SelectedTrack is { } t && Vm?.LoudnessOf(t)?.NoNormalize == true;
        MnuSendToAux.Items.Clear();
        if (Vm is not { } vm) return;
        foreach (var aux in vm.AuxPlayers)
        {
            var target = aux;
            var item = new MenuItem { Header = target.Name };
            // The rows are read when the item is clicked, not when the menu opened.
            item.Click += (_, _) => { if (Selected is { Count: > 0 } rows) AuxController.For(this).SendTo(target, rows); };
            MnuSendToAux.Items.Add(item);
        }
        // Disabled when there are no aux players or no row is selected.
        MnuSendToAux.IsEnabled = MnuSendToAux.Items.Count > 0 && SelectedTrack != null;
    }

    private void Play_Click(object sender, RoutedEventArgs e) { if (SelectedTrack is { } t) Do.PlayList(Doc, t, true); }
    private void Cue_Click(object sender, RoutedEventArgs e) => CueSelected();
    private void CueNext_Click(object sender, RoutedEventArgs e) { if (SelectedTrack is { } t) Vm?.CueNext(t); }
    private void Repeat_Click(object sender, RoutedEventArgs e) { if (SelectedTrack is { } t) Vm?.ToggleRepeatThis(t); }
    private void Skip_Click(object sender, RoutedEventArgs e) { if (SelectedTrack is { } t) Vm?.ToggleSkip(t); }
    private void Copy_Click(object sender, RoutedEventArgs e) => Copy();
    private void Paste_Click(object sender, RoutedEventArgs e) => Paste();
    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(up: true);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(up: false);
    private void Remove_Click(object sender, RoutedEventArgs e) => Remove();

    private void NoNormalize_Click(object sender, RoutedEventArgs e) => Vm?.SetNoNormalize(Selected, MnuNoNormalize.IsChecked);

    private void ContentKind_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is string kind) Vm?.SetContentKind(Selected, Enum.Parse<ContentKind>(kind));
    }

    private void Metadata_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTrack is { EntryKind: PlaylistEntryKind.File } track)
            new MetadataEditorDialog(track) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // ── arrastrar filas y soltar archivos ───────────────────────────────────

    private void Tracks_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _dragFrom = e.GetPosition(Tracks);

    private void Tracks_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A drag can begin only while the left button is held and a start point was recorded in
        // PreviewMouseLeftButtonDown.
        if (e.LeftButton != MouseButtonState.Pressed || _dragFrom is not { } from || Doc is not { } doc) return;
        var delta = e.GetPosition(Tracks) - from;
        // Moves smaller than the system minimum on both axes are not yet a drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared so one press starts at most one drag.
        _dragFrom = null;
        if (Selected is not { Count: > 0 } rows) return;
        // The rows are stored under the TrackDrag type, which DragOver and Drop read back.
        DragDrop.DoDragDrop(Tracks, new DataObject(typeof(TrackDrag), new TrackDrag { Source = doc, Items = rows }),
            DragDropEffects.Move | DragDropEffects.Copy);
    }

    private void Tracks_DragOver(object sender, DragEventArgs e)
    {
        // Rows from the same list always show Move. Rows from another list show Copy, or Move with
        // Shift held. Files show Copy, and anything else shows None.
        if (e.Data.GetData(typeof(TrackDrag)) is TrackDrag drag)
            e.Effects = ReferenceEquals(drag.Source, Doc) || (e.KeyStates & DragDropKeyStates.ShiftKey) != 0
                ? DragDropEffects.Move : DragDropEffects.Copy;
        else
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Tracks_Drop(object sender, DragEventArgs e)
    {
        if (Doc is not { } doc) return;
        // The row under the pointer is the drop target; below the last row is the end.
        var target = (e.OriginalSource as FrameworkElement)?.DataContext as PlaylistItem;
        if (e.Data.GetData(typeof(TrackDrag)) is TrackDrag drag && ReferenceEquals(drag.Source, doc))
        {
            // Inside the same list the rows are reordered, one step at a time, so the service
            // keeps its times and the on-air row its identity.
            int to = target is null ? doc.Items.Count - 1 : doc.Items.IndexOf(target);
            // Each dragged row is moved, in drag order, toward the same target index.
            foreach (var row in drag.Items)
            {
                // If a step leaves the index unchanged, the service did not move the row, and the
                // loop stops instead of spinning.
                while (doc.Items.IndexOf(row) is var i && i >= 0 && i < to) { doc.Service.MoveDown(row); if (doc.Items.IndexOf(row) == i) break; }
                while (doc.Items.IndexOf(row) is var i && i > to) { doc.Service.MoveUp(row); if (doc.Items.IndexOf(row) == i) break; }
            }
        }
        else if (e.Data.GetData(typeof(TrackDrag)) is TrackDrag other)
        {
            // Shift moves the rows between lists, matching the effect shown in DragOver.
            bool move = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
            Do.DropTracks(other, doc, target is null ? null : doc.Items.IndexOf(target), move);
        }
        else
        {
            // Anything else, such as files from outside, goes to the controller together with the
            // row under the pointer.
            Do.Drop(e.Data, target);
        }
        e.Handled = true;
    }
}
