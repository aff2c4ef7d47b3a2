using System.Windows;
using System.Windows.Controls;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Caja de "pasar en directo": dos monitores grandes (Previo y En programa) +
/// fila de transición (CORTAR / FADE / FOTO NEGRA).
/// </summary>
public partial class MixerMonitors : UserControl
{
    public MixerMonitors()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolved on every click, so a DataContext swap is picked up. If the DataContext is not a
    /// MainViewModel, the transition buttons do nothing.
    /// </summary>
    private SwitcherViewModel? Vm => (DataContext as MainViewModel)?.Switcher;

    private void Cut_Click(object sender, RoutedEventArgs e) => Vm?.Cut();
    private void Fade_Click(object sender, RoutedEventArgs e) => Vm?.Fade();
    private void Ftb_Click(object sender, RoutedEventArgs e) => Vm?.FadeToBlack();

    // ── Canales de gráfico ──────────────────────────────────────────────────
    // La vista solo dispara: el canal sale del DataContext de la tarjeta
    // (OverlayChannelViewModel). Cero lógica aquí.

    private static OverlayChannelViewModel? ChannelOf(object sender)
        => (sender as FrameworkElement)?.DataContext as OverlayChannelViewModel;

    private void Overlay_Click(object sender, RoutedEventArgs e)
    {
        if (ChannelOf(sender) is { } ch) Vm?.ToggleOverlayChannel(ch.Number);
    }

    private void OverlayClear_Click(object sender, RoutedEventArgs e)
    {
        if (ChannelOf(sender) is { } ch) Vm?.ClearOverlayChannel(ch.Number);
    }

    private void OverlayTransition_Click(object sender, RoutedEventArgs e)
    {
        // Tag = duración en ms ("0" corte, mayor que 0 fundido). Canal = el del
        // DataContext de la tarjeta donde vive el menú.
        if (ChannelOf(sender) is not { } ch) return;
        // The menu item's Tag must be an integer string, because int.Parse throws on anything
        // else.
        if (sender is not MenuItem mi || mi.Tag is not string t) return;
        int ms = int.Parse(t);
        // The fade flag comes from the duration: a Tag of "500" gives a 500 ms fade, and "0" gives
        // a cut with duration 0.
        Vm?.SetOverlayTransition(ch.Number, ms > 0, ms);
    }
}
