using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Programar una entrada en vivo: qué entrada, por cuántos minutos o hasta
/// qué hora.
/// </summary>
public partial class LiveInputDialog : Window
{
    /// <summary>Entrada a programar. Leer solo si DialogResult == true.</summary>
    public InputDefinition Input { get; private set; }

    /// <summary>Duración de la programación. Leer solo si DialogResult == true.</summary>
    public TimeSpan Duration { get; private set; }

    /// <summary>Hora de cierre si se eligió «hasta la hora», o null.</summary>
    public TimeSpan? Until { get; private set; }

    public LiveInputDialog(IEnumerable<InputDefinition> inputs)
    {
        InitializeComponent();
        var list = inputs.ToList();
        CboInput.ItemsSource = list;
        // With no inputs nothing is selected, and OK then asks the user to choose one.
        CboInput.SelectedIndex = list.Count > 0 ? 0 : -1;
        TxtNoInputs.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Basta con tocar un campo de tiempo para elegir ese modo.
        TxtMinutes.GotFocus += (_, _) => RdoMinutes.IsChecked = true;
        TxtHour.GotFocus += (_, _) => RdoUntil.IsChecked = true;
        TxtMinute.GotFocus += (_, _) => RdoUntil.IsChecked = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (CboInput.SelectedItem is not InputDefinition input)
        {
            Error("Elige una entrada.");
            return;
        }
        // Until is only set in this branch and stays null in minutes mode.
        if (RdoUntil.IsChecked == true)
        {
            // Short-circuiting means m is only read after h has passed its check.
            if (!int.TryParse(TxtHour.Text, out int h) || h < 0 || h > 23
                || !int.TryParse(TxtMinute.Text, out int m) || m < 0 || m > 59)
            {
                Error("Hora inválida (horas 0-23, minutos 0-59).");
                return;
            }
            Until = new TimeSpan(h, m, 0);
            // For example, at 22:30 choosing 06:00 gives tomorrow 06:00 and a Duration of 7h30m.
            // Choosing the current minute gives about 24 hours.
            var closes = DateTime.Today + Until.Value;          // hoy a esa hora; ya pasó → mañana
            if (closes <= DateTime.Now)
                closes = closes.AddDays(1);
            Duration = closes - DateTime.Now;
        }
        else
        {
            // The upper limit of 1440 minutes is one day.
            if (!int.TryParse(TxtMinutes.Text, out int minutes) || minutes < 1 || minutes > 1440)
            {
                Error("Minutos inválidos (1 a 1440).");
                return;
            }
            Duration = TimeSpan.FromMinutes(minutes);
        }
        Input = input;
        // Closes the modal window; Input and Duration are already set by this point.
        DialogResult = true;
    }

    private void Error(string text)
    {
        TxtError.Text = text;
        TxtError.Visibility = Visibility.Visible;
    }
}
