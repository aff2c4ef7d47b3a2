/*
 * Streaming panel that mirrors the main view model's streaming hub and forwards every button to
 * the streaming controller. On load it subscribes to the hub's status changes and to profiles
 * being added or removed, and points the monitor at the engine's program output; on unload it
 * removes those same handlers. Rows are StreamProfileItem wrappers, rebuilt when the set of
 * profiles or a profile's destination count changes and refreshed in place otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Controllers;
using ZenvaTec.Dialogs;
using ZenvaTec.Models;
using ZenvaTec.Services.Streaming;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// The Streaming tab: LAN address, engine state, the program monitor and every
/// profile with its destinations. Wired to <see cref="StreamingController"/>.
/// </summary>
public partial class StreamingPanel : UserControl
{
    /// <summary>
    /// The view model whose hub events are subscribed; Attach keeps it and the subscriptions in
    /// step so handlers come off the same object they were added to.
    /// </summary>
    private MainViewModel? _vm;

    public StreamingPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Attach(DataContext as MainViewModel);
        // Detaching on unload stops hub events from reaching a panel that is off screen; a later
        // Loaded attaches again and rebuilds.
        Unloaded += (_, _) => Attach(null);
    }

    private StreamingController Do => StreamingController.For(this);

    private void Attach(MainViewModel? vm)
    {
        // Old handlers are removed before new ones are added, so a second Attach does not
        // subscribe the same handler twice.
        if (_vm != null)
        {
            _vm.Streaming.StatusChanged -= Hub_StatusChanged;
            _vm.Streaming.Profiles.CollectionChanged -= Profiles_Changed;
            Monitor.FrameSource = null;
        }
        _vm = vm;
        if (_vm == null) return;
        _vm.Streaming.StatusChanged += Hub_StatusChanged;
        _vm.Streaming.Profiles.CollectionChanged += Profiles_Changed;
        Monitor.FrameSource = _vm.Engine.Video.ProgramOutput;
        LanText.Text = StreamArgs.LanAddress();
        Rebuild();
    }

    private void Rebuild()
    {
        if (_vm == null) return;
        // A fresh wrapper list is built each time; Hub_StatusChanged depends on ItemsSource being
        // exactly this List type, so it does nothing before the first rebuild.
        ProfileList.ItemsSource = _vm.Streaming.Profiles
            .Select(p => new StreamProfileItem(p, _vm.Streaming, _vm.Engine.Format)).ToList();
        EmptyHint.Visibility = _vm.Streaming.Profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateEngineText();
    }

    private void Profiles_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Rebuild();

    private void Hub_StatusChanged(object? sender, EventArgs e)
    {
        // A destination came or went under a playing profile: its list changed
        // shape, so rebuild rather than assuming the count.
        if (ProfileList.ItemsSource is not List<StreamProfileItem> items) return;
        // Example: a wrapper built with two destination rows whose profile now has three forces a
        // full rebuild; when every count matches, the existing wrappers are just refreshed.
        if (items.Any(i => i.Destinations.Count != i.Profile.Destinations.Count)) { Rebuild(); return; }
        foreach (var item in items) item.Refresh();
        UpdateEngineText();
    }

    private void UpdateEngineText()
    {
        // With a 1080-line format this reads "Programa a 1080p..."; with no view model the text is
        // cleared.
        EngineText.Text = _vm == null ? "" :
            $"Programa a {_vm.Engine.Format.Height}p (Preferencias → Salidas). " +
            "Cada perfil se codifica a su resolución, hasta esa.";
    }

    private static StreamProfileItem? ProfileOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as StreamProfileItem;
    private static StreamDestinationItem? DestinationOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as StreamDestinationItem;

    private async void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        if (DestinationOf(sender) is not { } destination || sender is not Button button) return;
        // Clipboard.SetText fails when another process holds the clipboard.
        for (int attempt = 0; ; attempt++)
        {
            // A COMException on attempts 0 to 2 waits 100 ms and retries; on attempt 3 the filter
            // fails, so that failure, like any other exception, shows the URL in a warning so it
            // can still be copied by hand.
            try { Clipboard.SetText(destination.ShareUrl); break; }
            catch (System.Runtime.InteropServices.COMException) when (attempt < 3)
            { await Task.Delay(100); }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Window.GetWindow(this), "No se pudo copiar: " + ex.Message + "\n\n" + destination.ShareUrl,
                    "ZenvaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // A brief inline confirmation beats a modal dialog for a one-click copy.
        var original = button.Content;
        button.Content = "Copiada ✓";
        await Task.Delay(1500);
        button.Content = original;
    }
    private void NdiRuntime_Click(object sender, RoutedEventArgs e) => Do.OpenNdiRuntimeDownload();

    // A left click on "+ Perfil" opens its menu of profile kinds, so point the
    // menu at the button and drop it below before opening.
    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu == null) return;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }
    private void AddRadio_Click(object sender, RoutedEventArgs e) => Do.AddProfile(true);
    private void AddTv_Click(object sender, RoutedEventArgs e) => Do.AddProfile(false);
    private void StartAll_Click(object sender, RoutedEventArgs e) => Do.StartAll();
    private void StopAll_Click(object sender, RoutedEventArgs e) => Do.StopAll();

    private void ToggleProfile_Click(object sender, RoutedEventArgs e)
    { if (ProfileOf(sender) is { } item) Do.Toggle(item.Profile); }

    private void AutoStart_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox, with IsChecked null, is passed as false.
        if (ProfileOf(sender) is { } item)
            Do.SetAutoStart(item.Profile, ((CheckBox)sender).IsChecked == true);
    }

    private void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileOf(sender) is not { } item) return;
        Do.EditProfile(item.Profile);
        // Profiles_Changed only reacts to profiles added to or removed from the collection, so the
        // rows are rebuilt here to show what the edit changed.
        Rebuild();
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    { if (ProfileOf(sender) is { } item) Do.DeleteProfile(item.Profile); }

    private void AddDestination_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileOf(sender) is not { } item) return;
        Do.AddDestination(item.Profile);
        // Rebuilding gives the added destination its row at once instead of waiting for
        // Hub_StatusChanged to notice the changed count.
        Rebuild();
    }

    private void EditDestination_Click(object sender, RoutedEventArgs e)
    {
        if (DestinationOf(sender) is not { } destination) return;
        // The destination wrapper carries its owning profile wrapper, so the controller gets both
        // the profile and the destination.
        Do.EditDestination(destination.Owner.Profile, destination.Destination);
        Rebuild();
    }

    private void DeleteDestination_Click(object sender, RoutedEventArgs e)
    {
        if (DestinationOf(sender) is not { } destination) return;
        Do.DeleteDestination(destination.Owner.Profile, destination.Destination);
        Rebuild();
    }

    private void ToggleDestination_Click(object sender, RoutedEventArgs e)
    { if (DestinationOf(sender) is { } destination) Do.ToggleDestination(destination.Owner.Profile, destination.Destination); }
}
