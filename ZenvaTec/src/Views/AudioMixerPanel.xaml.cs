using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.ViewModels;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using Style = System.Windows.Style;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace ZenvaTec.Views;

public partial class AudioMixerPanel : UserControl
{
    public AudioMixerPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The row's DataContext decides whether a gain or an aux volume resets. The master fader has
    /// its own handler.
    /// </summary>
    private void Fader_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // El doble clic devuelve el fader a 0 dB, sea de una entrada o de un aux.
        if ((sender as FrameworkElement)?.DataContext is InputTileViewModel vm)
            vm.GainDb = 0.0;
        else if ((sender as FrameworkElement)?.DataContext is AuxViewModel aux)
            aux.VolumeDb = 0.0;
        // Handled stops the double click from going further up the tree.
        e.Handled = true;
    }

    /// <summary>
    /// The cue button only listens. If cue isn't available, the button is released again.
    /// </summary>
    private void Cue_Checked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InputTileViewModel vm) return;
        // Refusing cue sets IsCue back, and the two-way binding releases the toggle. That raises
        // Unchecked, not Checked, so this does not re-enter.
        if (!CueController.For(this).EnsureAvailable())
            vm.IsCue = false;
    }

    /// <summary>
    /// El aux se escucha por Cue igual que cada entrada.
    /// </summary>
    private void AuxCue_Checked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AuxViewModel aux) return;
        if (!CueController.For(this).EnsureAvailable())
            aux.IsCue = false;
    }

    private void MasterFader_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Resets only when the panel's DataContext is a MainViewModel.
        if (DataContext is MainViewModel vm) vm.MasterGainDb = 0.0;
        e.Handled = true;
    }
}
