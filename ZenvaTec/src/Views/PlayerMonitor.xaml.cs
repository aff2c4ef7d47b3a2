using System.Windows.Controls;

namespace ZenvaTec.Views;

/// <summary>
/// Monitor del programa: la ventana principal le pone en <see cref="Screen"/> la salida de
/// programa del mezclador.
/// </summary>
public partial class PlayerMonitor : UserControl
{
    public PlayerMonitor()
    {
        InitializeComponent();
    }
}
