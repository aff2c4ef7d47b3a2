/*
 * Code-behind for one AUX player panel. Buttons, keys, drag-and-drop and a menu rebuilt on each
 * click all act on the AuxViewModel given to the constructor. Plain transport commands go straight
 * to Aux.Player. Playing a chosen row, removing, dropping and every menu action go through the
 * AuxController returned by AuxController.For(this). The grid selection is read fresh on each
 * event through Selected, so the panel keeps no selection state of its own.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Panel de un AUX: barra de transporte + volumen, cuadrícula de pistas (arrastrar de
/// la ventana principal, reordenar, soltar archivos) y el panel «⋮» con el resto de
/// acciones (agregar, destino, crossfade, renombrar, eliminar, vaciar...), que comparten
/// la misma lógica <see cref="AuxController"/> que los controles del propio reproductor.
/// </summary>
public partial class AuxPanel : UserControl
{
    public AuxPanel(AuxViewModel aux)
    {
        InitializeComponent();
        Aux = aux;
        // Root, not the control itself, gets the view model as DataContext, so the panel's
        // bindings resolve against the AUX.
        Root.DataContext = aux;
    }

    public AuxViewModel Aux { get; }

    /// <summary>
    /// The controller is looked up again on every use rather than cached.
    /// </summary>
    private AuxController Do => AuxController.For(this);

    /// <summary>
    /// This is null when nothing is selected. With several rows selected it is the first selected
    /// one.
    /// </summary>
    private PlaylistItem? Selected => Tracks.SelectedItem as PlaylistItem;

    /* ---- Transporte -------------------------------------------------------- */

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // A selected row is used only when the player is neither playing nor paused. For example,
        // after a pause this resumes the current track even if another row is selected.
        if (!Aux.IsPlaying && !Aux.IsPaused && Selected is { } sel)
            Do.PlayItem(Aux, sel);
        else
            Aux.Player.Play();
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => Aux.Player.Pause();

    /// <summary>
    /// The returned task is not awaited, so the click handler returns at once.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => Aux.Player.StopAsync(0);

    private void Next_Click(object sender, RoutedEventArgs e) => Aux.Player.Next();

    private void Volume_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click on the volume control resets it to 0 dB. Marking the event handled stops
        // it from bubbling further.
        Aux.VolumeDb = 0;
        e.Handled = true;
    }

    /* ---- Cuadrícula -------------------------------------------------------- */

    private void Tracks_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is { } sel)
            Do.PlayItem(Aux, sel);
    }

    private void PlayRow_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } sel)
            Do.PlayItem(Aux, sel);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } sel)
            Aux.Player.List.MoveUp(sel);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } sel)
            Aux.Player.List.MoveDown(sel);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
        => Do.Remove(Aux, Tracks.SelectedItems.Cast<PlaylistItem>().ToList());

    private void Tracks_KeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. It is
        // mapped back here so the cases below still match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            case Key.Delete:
                Do.Remove(Aux, Tracks.SelectedItems.Cast<PlaylistItem>().ToList());
                break;
            // The comparison is exact, so Ctrl+Shift+Up matches no case and stays unhandled.
            case Key.Up when Keyboard.Modifiers == ModifierKeys.Control && Selected is { } up:
                Aux.Player.List.MoveUp(up);
                break;
            case Key.Down when Keyboard.Modifiers == ModifierKeys.Control && Selected is { } dn:
                Aux.Player.List.MoveDown(dn);
                break;
            // Enter with no selection falls to default.
            case Key.Enter when Selected is { } sel:
                Do.PlayItem(Aux, sel);
                break;
            default:
                // Unmatched keys return early, leaving e.Handled false so the grid keeps its
                // normal key behaviour.
                return;
        }

        e.Handled = true;
    }

    private void Tracks_DragOver(object sender, DragEventArgs e)
    {
        // Only an internal TrackDrag payload or dropped files are accepted. Anything else shows
        // the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(typeof(TrackDrag)) || e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Tracks_Drop(object sender, DragEventArgs e)
    {
        // The target row comes from the element under the pointer. A drop on empty space passes
        // null. Handled takes whatever Drop returns.
        var target = (e.OriginalSource as FrameworkElement)?.DataContext as PlaylistItem;
        e.Handled = Do.Drop(Aux, e.Data, target);
    }

    /* ---- Menú «⋮» ---------------------------------------------------------- */

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, so checked and enabled states match the AUX at that
        // moment. For example, with an empty list "Guardar como" and "Vaciar" are disabled.
        var menu = new ContextMenu
        {
            PlacementTarget = BtnMenu,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        // Agregar
        var add = new MenuItem { Header = "Agregar" };
        add.Items.Add(Item("Archivos...", (_, _) => Do.AddFiles(Aux)));
        add.Items.Add(Item("Carpeta...", (_, _) => Do.AddFolder(Aux)));
        add.Items.Add(Item("URL / radio...", (_, _) => Do.AddUrl(Aux)));
        add.Items.Add(Item("Carpeta aleatoria...", (_, _) => Do.AddRandom(Aux)));
        menu.Items.Add(add);
        menu.Items.Add(Item("Abrir playlist...", (_, _) => Do.OpenPlaylist(Aux)));
        menu.Items.Add(Item("Guardar como...", (_, _) => Do.SaveAs(Aux), Aux.Items.Count > 0));
        menu.Items.Add(Item("Vaciar", (_, _) => Do.Clear(Aux), Aux.Items.Count > 0));
        menu.Items.Add(new Separator());

        // Destino
        var target = new MenuItem { Header = "Destino" };
        AutomationProperties.SetAutomationId(target, "AuxTargetMenu");

        // An Output entry is checked only when its id matches DeviceId, ignoring case, so just one
        // output shows the tick. Other targets compare the target alone.
        void AddTarget(string header, AuxTarget t, string device = "", string name = "")
        {
            var def = Aux.Player.Definition;
            var mi = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = def.Target == t
                    && (t != AuxTarget.Output || string.Equals(def.DeviceId, device, StringComparison.OrdinalIgnoreCase))
            };
            mi.Click += (_, _) => Do.SetTarget(Aux, t, device, name);
            target.Items.Add(mi);
        }

        AddTarget("Aire", AuxTarget.Air);
        // One Output entry is added per device from OutputDevices. It carries both id and name to
        // SetTarget.
        foreach (var (id, name) in Do.OutputDevices())
            AddTarget("Salida: " + name, AuxTarget.Output, id, name);
        AddTarget("Streaming", AuxTarget.Streaming);
        AddTarget("Cue", AuxTarget.Cue);
        menu.Items.Add(target);

        // Crossfade
        var crossfade = new MenuItem
        {
            Header = "Crossfade",
            IsCheckable = true,
            IsChecked = Aux.Crossfade,
            ToolTip = "Con el punto de mezcla del perfil Música (Preferencias → Crossfade)"
        };
        // A checkable item flips IsChecked before Click fires, so this copies the new state into
        // the view model.
        crossfade.Click += (_, _) => Aux.Crossfade = crossfade.IsChecked;
        menu.Items.Add(crossfade);
        menu.Items.Add(new Separator());

        menu.Items.Add(Item("Renombrar...", (_, _) => Do.Rename(Aux)));
        // The delete entry gets an automation id so UI automation can find it.
        menu.Items.Add(Item("Eliminar AUX...", (_, _) => Do.Delete(Aux), true, "AuxDelete"));

        menu.IsOpen = true;
    }

    /// <summary>
    /// Being internal static, it can be called from elsewhere in the assembly without a panel. The
    /// automation id is set only when one is given.
    /// </summary>
    internal static MenuItem Item(string header, RoutedEventHandler click, bool enabled = true, string? id = null)
    {
        var mi = new MenuItem { Header = header, IsEnabled = enabled };
        if (id is not null)
            AutomationProperties.SetAutomationId(mi, id);
        mi.Click += click;
        return mi;
    }
}
