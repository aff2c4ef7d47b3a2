using System.Windows;
using System.Windows.Controls;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Pide los segundos de la pausa programada.
/// </summary>
public partial class PauseDialog : Window
{
    /// <summary>Los segundos pedidos, en el rango 1-3600.</summary>
    public int Seconds { get; private set; }

    public PauseDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => { TxtSeconds.Focus(); TxtSeconds.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text must be a whole number from 1 to 3600. Otherwise the error shows and
        // the dialog stays open.
        if (!int.TryParse(TxtSeconds.Text.Trim(), out var seconds) || seconds is < 1 or > 3600)
        {
            TxtError.Text = "Escribe los segundos (1 a 3600).";
            TxtError.Visibility = Visibility.Visible;
            return;
        }
        // Seconds is only set on valid input. It stays 0 if the dialog is cancelled.
        Seconds = seconds;
        DialogResult = true;
    }
}
