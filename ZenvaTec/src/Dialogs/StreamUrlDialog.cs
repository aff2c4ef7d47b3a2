using System.Windows;
using System.Windows.Controls;

namespace ZenvaTec.Dialogs;

/// <summary>Diálogo modal para añadir una dirección de red (IPTV, radio…) con su duración.</summary>
public partial class StreamUrlDialog : Window
{
    private static readonly string[] Schemes = ["http", "https", "rtmp", "rtmps", "rtsp", "srt", "udp", "rtp", "mms", "mmsh"];

    /// <summary>Nombre mostrado en la lista de reproducción (opcional).</summary>
    public string ItemName => TxtName.Text.Trim();

    /// <summary>Dirección introducida (vacío si se canceló).</summary>
    public string Url { get; private set; } = string.Empty;

    /// <summary>Duración fija; 00:00:00 = seguir indefinidamente.</summary>
    public TimeSpan Duration { get; private set; }

    /// <summary>Horario de parada (hora del día) cuando el modo es «hasta una hora».</summary>
    public TimeSpan? Until { get; private set; }

    public StreamUrlDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => TxtUrl.Focus();
        // Focusing a field selects its mode, so the values typed always match the checked option.
        TxtMinutes.GotFocus += (_, _) => RdoMinutes.IsChecked = true;
        TxtHour.GotFocus += (_, _) => RdoUntil.IsChecked = true;
        TxtMinute.GotFocus += (_, _) => RdoUntil.IsChecked = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var url = TxtUrl.Text.Trim();
        // Rejects relative addresses and schemes outside the list.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !Schemes.Contains(uri.Scheme.ToLowerInvariant()))
        {
            Error("Escribe una dirección completa, por ejemplo https://radio.ejemplo.com/stream.pls");
            return;
        }
        // Until stays null unless the "until" mode validates.
        Until = null;
        if (RdoUntil.IsChecked == true)
        {
            if (!int.TryParse(TxtHour.Text, out var h) || h is < 0 or > 23 || !int.TryParse(TxtMinute.Text, out var m) || m is < 0 or > 59)
            {
                Error("Hora inválida (horas 0-23, minutos 0-59).");
                return;
            }
            Until = new TimeSpan(h, m, 0);
            var end = DateTime.Today + Until.Value;
            if (end <= DateTime.Now) end = end.AddDays(1); // la hora ya pasó hoy → mañana
            // Measured from the click, so at 22:30 a stop time of 01:15 gives 2 h 45 min.
            Duration = end - DateTime.Now;
        }
        else if (RdoForever.IsChecked == true)
        {
            Duration = TimeSpan.Zero;
        }
        else
        {
            // The upper bound of 1440 minutes is one full day.
            if (!int.TryParse(TxtMinutes.Text, out var minutes) || minutes < 1 || minutes > 1440)
            {
                Error("Minutos inválidos (1 a 1440).");
                return;
            }
            Duration = TimeSpan.FromMinutes(minutes);
        }
        // Set only after every check passes, so Url stays empty when the dialog is cancelled or
        // the input is rejected.
        Url = url;
        DialogResult = true;
    }

    private void Error(string text)
    {
        TxtError.Text = text;
        TxtError.Visibility = Visibility.Visible;
    }
}
