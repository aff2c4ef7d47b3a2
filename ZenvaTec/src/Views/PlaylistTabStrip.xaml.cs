using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// The open playlists, one per tab. Wired to <see cref="PlaylistController"/>.
/// </summary>
public partial class PlaylistTabStrip : UserControl
{
    public PlaylistTabStrip()
    {
        InitializeComponent();
    }

    private PlaylistController Do => PlaylistController.For(this);

    private MainViewModel? Vm => DataContext as MainViewModel;

    private static PlaylistDocument? DocOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as PlaylistDocument;

    // The selection belongs to the ACTIVE document's list, so only offer it
    // when the right-clicked tab is that one. Also MainViewModel.ActiveList is
    // the OnAir list while on air, which would invert this check.
    private PlaylistItem? SelectedIn(PlaylistDocument doc)
    {
        var track = this.FindAncestor<PlaylistPanel>()?.SelectedTrack;
        return track is not null && doc.Items.Contains(track) ? track : null;
    }

    private void New_Click(object sender, RoutedEventArgs e) => Do.New();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (DocOf(sender) is { } doc) Do.Close(doc);
    }

    private void Tab_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The close button inside the tab also double-clicks.
        if (e.OriginalSource is DependencyObject d && d.FindAncestor<Button>() != null) return;
        // Only a document still in Documents is renamed.
        if (DocOf(sender) is { } doc && (Vm?.Lists.Documents.Contains(doc) ?? false)) Do.Rename(doc);
    }
    private void Tab_RightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DocOf(sender) is not { } doc || Vm == null) return;
        // Right-clicking activates the tab before the menu opens, so the shown list is the one the
        // menu acts on.
        Vm.Lists.Active = doc;

        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };

        // Adds one entry that runs act on click. The gesture is display text only and binds no key
        // here.
        void Item(string header, Action act, string? gesture = null, bool enabled = true)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }

        // While on air the shown list is the BROADCAST playlist: queueing the
        // document into the video controller would run OnAir on the broadcast's
        // items and stop the playlist. The OnAir checkbox on the tab is how the
        // on-air list is played.
        bool onAir = ReferenceEquals(doc, Vm.Lists.OnAir);
        // SelectedIn runs when the entry is clicked, not when the menu is built, so it reads the
        // selection at that moment.
        Item("Reproducir esta lista", () => Do.PlayList(doc, SelectedIn(doc), false), enabled: !onAir && doc.Items.Count > 0);
        // Cut stays enabled for the on-air list. Both play entries need at least one track.
        Item("Reproducir ya (Cut)", () => Do.PlayList(doc, SelectedIn(doc), true), enabled: doc.Items.Count > 0);

        // Send it to an auxiliary player. Moving or copying needs a track, so
        // those live on the list and on AUX itself; the document carries no
        // selection to take (see AuxController).
        var openIn = new MenuItem { Header = "Abrir en AUX", IsEnabled = doc.Items.Count > 0 };
        foreach (var aux in Vm.AuxPlayers)
        {
            var target = aux;
            var item = new MenuItem { Header = target.Name };
            item.Click += (_, _) => AuxController.For(this).OpenListIn(target, doc);
            openIn.Items.Add(item);
        }
        // The separator is added only when AUX entries sit above it, so "Nuevo AUX" never follows
        // a bare separator.
        if (Vm.AuxPlayers.Count > 0) openIn.Items.Add(new Separator());

        var newAux = new MenuItem { Header = "Nuevo AUX" };
        newAux.Click += (_, _) =>
        {
            var controller = AuxController.For(this);
            // Create runs first, and the new player then receives this list.
            controller.OpenListIn(controller.Create(), doc);
        };
        openIn.Items.Add(newAux);
        menu.Items.Add(openIn);
        menu.Items.Add(new Separator());
        Item("Renombrar...", () => Do.Rename(doc));
        Item("Guardar", () => Do.Save(doc), "Ctrl+S");
        Item("Guardar como...", () => Do.SaveAs(doc));
        menu.Items.Add(new Separator());
        Item("Cerrar", () => Do.Close(doc), "Ctrl+W");
        // Disabled when this is the only open document.
        Item("Cerrar las demás", () => Do.CloseOthers(doc), enabled: Vm.Lists.Documents.Count > 1);

        menu.IsOpen = true;
        // Marking the preview press handled stops it from going on to the item, so this menu is
        // the one shown.
        e.Handled = true;
    }

    // Hovering a tab with a dragged file lets it be dropped on that list.
    private void Tab_DragOver(object sender, DragEventArgs e)
    {
        if (DocOf(sender) is not { } doc) return;
        if (e.Data.GetData(typeof(TrackDrag)) is TrackDrag drag)
            // A tab is a whole-list target, so there is no position: a track
            // dropped on another document is copied unless Shift moves it.
            e.Effects = ReferenceEquals(drag.Source, doc) ? DragDropEffects.Move
                      : (e.KeyStates & DragDropKeyStates.ShiftKey) != 0 ? DragDropEffects.Move
                      : DragDropEffects.Copy;
        else
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Handled keeps parent elements from overriding the Effects chosen here.
        e.Handled = true;
    }

    private void Tab_Drop(object sender, DragEventArgs e)
    {
        if (DocOf(sender) is not { } doc || Vm is not { } vm) return;
        // Shift is read at drop time, matching the feedback DragOver gave.
        bool move = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
        if (e.Data.GetData(typeof(TrackDrag)) is TrackDrag drag)
        {
            // Dropping tracks on the tab they came from means "stay".
            if (!ReferenceEquals(drag.Source, doc)) Do.DropTracks(drag, doc, null, move);
        }
        else
        {
            vm.Lists.Active = doc;          // the list a dropped file joins
            // A null position, because a tab is a whole-list target.
            Do.Drop(e.Data, null);
        }
        e.Handled = true;
    }
}
