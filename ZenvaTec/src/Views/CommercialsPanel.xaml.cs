/*
 * Shows the scheduled commercial breaks, passes each button action to a CommercialsController, and
 * shows an on-air bar for the break that is playing. On load it subscribes to the view model's
 * CommercialService, and on unload it unsubscribes. Each service event queues ShowBreakState on
 * the UI thread, which reads the service's current break and spot index.
 */
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Controllers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

public partial class CommercialsPanel
{
    /// <summary>The running service (null until something has played).</summary>
    private CommercialService? _service;

    public CommercialsPanel()
    {
        InitializeComponent();
        // If the DataContext is not a MainViewModel, null is passed and no service is watched.
        Loaded += (_, _) => Listen((DataContext as MainViewModel)?.Commercial);
        Unloaded += (_, _) => Listen(null);
    }

    private CommercialsController Do => CommercialsController.For(this);
    private ScheduledCommercial? Selected => Breaks.SelectedItem as ScheduledCommercial;

    private async void New_Click(object sender, RoutedEventArgs e)
    { if (ProGate.For(this).Commercials()) await Do.NewAsync(); }
    private async void Delete_Click(object sender, RoutedEventArgs e) => await Do.DeleteAsync(Selected);
    private async void Edit_Click(object sender, RoutedEventArgs e)
    { if (await Do.EditAsync(Selected)) Breaks.Items.Refresh(); }
    /// <summary>
    /// A button inside a row acts on that row's item; otherwise it acts on the selected break.
    /// </summary>
    private async void RunNow_Click(object sender, RoutedEventArgs e)
        => await Do.RunNowAsync((sender as FrameworkElement)?.DataContext as ScheduledCommercial ?? Selected);
    private void Pause_Click(object sender, RoutedEventArgs e) => Do.Pause();
    private void Resume_Click(object sender, RoutedEventArgs e) => Do.Resume();
    private void Skip_Click(object sender, RoutedEventArgs e) => Do.SkipSpot();
    private void Cancel_Click(object sender, RoutedEventArgs e) => Do.Cancel();
    
    /// <summary>
    /// Handlers come off the old service before going on the new one, so no service keeps a stale
    /// or duplicate subscription.
    /// </summary>
    private void Listen(CommercialService? service)
    {
        if (_service != null)
        {
            _service.BreakStarting -= OnBreakStarting;
            _service.SpotStarting -= OnSpotStarting;
            _service.BreakFinished -= OnBreakFinished;
        }
        _service = service;
        if (_service != null)
        {
            _service.BreakStarting += OnBreakStarting;
            _service.SpotStarting += OnSpotStarting;
            _service.BreakFinished += OnBreakFinished;
        }
        ShowBreakState();
    }

    /// <summary>
    /// The events may be raised off the UI thread, so the update is queued through the Dispatcher.
    /// </summary>
    private void OnBreakStarting(object? sender, CommercialBreak b) => Dispatcher.BeginInvoke(ShowBreakState);
    private void OnSpotStarting(object? sender, CommercialSpot spot) => Dispatcher.BeginInvoke(ShowBreakState);
    private void OnBreakFinished(object? sender, EventArgs e) => Dispatcher.BeginInvoke(ShowBreakState);

    private void ShowBreakState()
    {
        var s = _service;
        var active = s is { IsInCommercialBreak: true, CurrentBreak: not null };
        OnAirBar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (!active) return;

        var n = s!.CurrentBreak!.Spots.Count;
        // After the last spot the index can equal the count; then no file name is shown and the
        // number is clamped, so with 3 spots and index 3 the text reads "spot 3 de 3".
        var spot = s.CurrentSpotIndex < n ? s.CurrentBreak.Spots[s.CurrentSpotIndex] : null;
        SpotInfo.Text = $"{s.CurrentBreak.Name} — spot {Math.Min(s.CurrentSpotIndex + 1, n)} de {n}"
                        + (spot != null ? ": " + spot.FileName : "");
    }
}
