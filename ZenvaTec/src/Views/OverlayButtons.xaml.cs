using System.Windows;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Los cuatro botoncitos de gráfico de cada tarjeta de entrada. Reutilizan el
/// MISMO comando del conmutador; el número del gráfico va en el Tag del botón.
/// </summary>
public partial class OverlayButtons : System.Windows.Controls.UserControl
{
    public OverlayButtons()
    {
        InitializeComponent();
    }

    private void Overlay_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not InputTileViewModel tile) return;
        if (sender is not FrameworkElement fe ||
            fe.Tag is not string tag) return;

        // The switcher comes from the enclosing InputsStrip. Outside a strip, or with another
        // DataContext, the click is ignored.
        var strip = Helpers.VisualTree.FindAncestor<InputsStrip>(this);
        if (strip?.DataContext is SwitcherViewModel sw)
            sw.ToggleOverlay(tile, int.Parse(tag));
    }
}
