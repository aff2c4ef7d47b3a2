/*
 * Edits a StreamDestination in a window. The constructor copies the destination into the controls
 * and, in radio mode, keeps only the Icecast and SHOUTCAST kinds. Changing the kind or the
 * SHOUTCAST version runs ShowFieldsFor, which shows or hides panels and rewrites labels and hints;
 * a kind change first fills in default URLs or ports. On save, a temporary destination is built
 * from every control and validated. Only if it passes are the fields relevant to its kind copied
 * back into the passed-in object, and DialogResult is set to true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services.Streaming;

namespace ZenvaTec.Dialogs;

/// <summary>Destino de difusión (RTMP o SRT) o radio por internet (Icecast / SHOUTCAST).</summary>
public partial class StreamDestinationDialog : Window
{
    /// <summary>
    /// Stays true while the constructor fills the controls, so the SelectionChanged handlers do
    /// nothing then and cannot overwrite loaded URLs and ports with defaults.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The object being edited. It is written only in Save_Click, after validation, so closing the
    /// dialog any other way leaves it unchanged.
    /// </summary>
    private readonly StreamDestination _destination;
    /// <summary>
    /// Optional check run only when saving an NDI destination; if it returns false the save stops
    /// with no message from this dialog, and null means no check.
    /// </summary>
    private readonly Func<bool>? _canUseNdi;

    public StreamDestinationDialog(StreamDestination destination, Func<bool>? canUseNdi = null, bool radioOnly = false)
    {
        InitializeComponent();
        _destination = destination;
        _canUseNdi = canUseNdi;

        if (radioOnly)
        {
            // Entrada «Radio por internet»: solo las dos opciones de radio.
            Title = "Radio por internet";
            // ToList takes a snapshot first, because removing items from CboKind.Items while
            // enumerating them directly would break the enumeration.
            foreach (var item in CboKind.Items.OfType<ComboBoxItem>()
                .Where(i => (string)i.Tag != "ICECAST" && (string)i.Tag != "SHOUTCAST").ToList())
                CboKind.Items.Remove(item);
            // With the checkbox hidden, Save_Click sets Enabled to true regardless of its checked
            // state.
            ChkEnabled.Visibility = Visibility.Collapsed;   // las son activas de por sí
            BtnSave.Content = "Guardar y transmitir";
        }

        TxtNdiName.Text = StreamArgs.NdiName(destination);
        TxtName.Text = destination.Name;
        TxtUrl.Text = destination.Url;
        TxtKey.Password = destination.Key;
        // A port of zero or less shows as an empty box, and on save an empty box fails TryParse
        // and becomes 0 again.
        TxtPort.Text = destination.Port > 0 ? destination.Port.ToString() : "";
        ChkEnabled.IsChecked = destination.Enabled;
        EditorFields.Select(CboKbps, destination.AudioKbps.ToString());
        EditorFields.Select(CboVersion, destination.ShoutcastVersion.ToString());
        EditorFields.Select(CboFormat, destination.AudioFormat);
        // The stream ID shown is never below 1; a stored 0 appears as "1".
        TxtStreamId.Text = Math.Max(1, destination.StreamId).ToString();
        TxtSourcePort.Text = destination.SourcePort > 0 ? destination.SourcePort.ToString() : "";
        TxtAdmin.Password = destination.AdminPassword;
        TxtGenre.Text = destination.Genre;
        TxtWebsite.Text = destination.Website;
        ChkPublic.IsChecked = destination.Public;
        ChkMono.IsChecked = destination.Mono;
        ChkLatin1.IsChecked = destination.MetadataLatin1;
        // If no item's Tag matches the stored kind, for example an RTMP destination in radio mode,
        // the first remaining item is selected.
        CboKind.SelectedItem = CboKind.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == destination.Kind) ?? CboKind.Items[0];

        _loading = false;
        // Un destino RTMP/SRT/UDP editado como radio: se pasa al tipo predeterminado.
        if (radioOnly && !destination.IsRadio) { Kind_Changed(CboKind, null!); return; }
        ShowFieldsFor(Kind);
    }

    /// <summary>
    /// Assumes an item is selected; with no selection, reading Tag would fail.
    /// </summary>
    private string Kind => (string)((ComboBoxItem)CboKind.SelectedItem).Tag;
    /// <summary>
    /// Falls back to "1" when CboVersion has no value; a non-numeric item value would make
    /// int.Parse throw.
    /// </summary>
    private int Version => int.Parse(EditorFields.Value(CboVersion, "1"));

    private void Kind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;

        switch (Kind)
        {
            case "UDP":
                if (!TxtUrl.Text.StartsWith("udp://"))
                    TxtUrl.Text = "udp://239.1.1.1:5000?ttl=4";
                break;
            case "SRT":
                if (!TxtUrl.Text.StartsWith("srt://"))
                    TxtUrl.Text = "srt://servidor:9000?streamid=";
                break;
            case "SRTL":
                if (TxtPort.Text.Length == 0)
                    TxtPort.Text = "9000";
                break;
            case "HLS":
                if (TxtPort.Text.Length == 0)
                    TxtPort.Text = "8088";
                break;
            case "ICECAST":
                if (!TxtUrl.Text.StartsWith("http"))
                    TxtUrl.Text = "http://servidor:8000/radio";
                break;
            case "SHOUTCAST":
                // SHOUTCAST expects a bare host, so any text with a scheme is cleared here rather
                // than converted.
                if (TxtUrl.Text.Contains("://"))
                    TxtUrl.Text = "";
                if (TxtPort.Text.Length == 0)
                    TxtPort.Text = "8000";
                break;
            case "NDI":
                // The name is replaced only while it is blank or still the default "Destino",
                // which keeps a name the user typed.
                if (string.IsNullOrWhiteSpace(TxtName.Text) || TxtName.Text == "Destino")
                    TxtName.Text = "NDI";
                break;
        }
        ShowFieldsFor(Kind);
    }

    private void Version_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading)
            ShowFieldsFor(Kind);
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void ShowFieldsFor(string kind)
    {
        // Derives every visibility and label from the kind and, for SHOUTCAST, the version, and
        // changes no field values, so it can be rerun on each selection change.
        bool shoutcast = kind == "SHOUTCAST";
        Presets.Visibility = Show(kind == "RTMP");
        KeyPanel.Visibility = Show(kind is "RTMP" or "ICECAST" or "SHOUTCAST");
        KbpsPanel.Visibility = Show(kind is "ICECAST" or "SHOUTCAST");
        UrlPanel.Visibility = Show(kind is not ("SRTL" or "HLS" or "NDI"));
        NdiPanel.Visibility = Show(kind == "NDI");
        PortPanel.Visibility = Show(kind is "SRTL" or "HLS" or "SHOUTCAST");
        // For SHOUTCAST the port sits beside the server in column 1 with a left gap; every other
        // kind puts it back in column 0.
        Grid.SetColumn(PortPanel, shoutcast ? 1 : 0);
        PortPanel.Margin = new Thickness(shoutcast ? 12 : 0, 0, 0, 0);
        ShoutcastPanel.Visibility = Show(shoutcast);
        V2Panel.Visibility = Show(shoutcast && Version == 2);
        ChkLatin1.Visibility = Show(shoutcast && Version == 1);

        LblName.Text = kind is "ICECAST" or "SHOUTCAST" ? "Nombre de la radio" : "Nombre";
        LblUrl.Text = kind switch
        {
            "RTMP" => "URL del servidor (rtmp:// o rtmps://)",
            "ICECAST" => "Dirección de la radio (la que escuchan los oyentes)",
            "SHOUTCAST" => "Servidor (nombre o IP, sin http://)",
            _ => "Dirección"
        };
        LblPort.Text = shoutcast ? "Puerto" : "Puerto en esta PC";
        LblKey.Text = kind switch
        {
            "ICECAST" => "Contraseña de la fuente (source)",
            "SHOUTCAST" => "Contraseña de la fuente",
            _ => "Clave de transmisión"
        };
        LblKbps.Text = kind == "ICECAST" ? "Calidad del MP3 (kbps)" : "Calidad (kbps)";

        // The LAN address is looked up on every call and used only in the SRTL and HLS hints.
        string pc = StreamArgs.LanAddress();
        TxtHint.Text = kind switch
        {
            "RTMP" => "La URL y la clave las da la plataforma (YouTube Studio → Emitir en vivo; Facebook → Productor en vivo).",
            "SRT" => "Envío a un servidor SRT (por ejemplo, el de un canal o un decodificador remoto).",
            "SRTL" => $"Un receptor de la red se conecta a srt://{pc}:puerto (uno a la vez). Windows puede pedir permiso en el firewall.",
            "UDP" => "Multicast 239.x.x.x para varios receptores en la red, o la IP de un solo receptor. ttl=4 limita cuántos saltos de red recorre.",
            "HLS" => $"Se mira en http://{pc}:puerto/nombre-del-perfil/index.m3u8 (VLC, navegador, televisor). Windows puede pedir permiso en el firewall.",
            "ICECAST" => "Los datos los da el proveedor del streaming de radio (servidor, puerto, punto de montaje y contraseña de la fuente). Se manda el audio del perfil en MP3 y el título de cada canción («ahora suena»).",
            "SHOUTCAST" => Version == 2
                ? "DNAS 2: la fuente entra por el puerto + 1 con «contraseña:#ID» (modo legacy, el que usan Winamp y RadioBOSS). El ID del stream es el «streamid» de la configuración del servidor (1 si tiene uno solo). Se manda el título de cada canción («ahora suena»)."
                : "Los datos los da el proveedor (servidor, puerto y contraseña). La fuente entra por el puerto + 1 (si el puerto es 8000, ZenvaTec se conecta al 8001). Se manda el título de cada canción («ahora suena»).",
            "NDI" => $"En vMix: Agregar entrada → NDI → «{Environment.MachineName.ToUpperInvariant()} (nombre de la fuente)». Sale el programa a su resolución con el audio del máster, sin codificar ni usar FFmpeg (no importa la calidad del perfil). Necesita el NDI Runtime gratuito (ndi.link/NDIRedistV6). Solo manda cuando hay un receptor conectado.",
            _ => ""
        };
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry the server URL in Tag and a display name in Content; any other
        // sender is ignored.
        if (sender is Button { Tag: string url, Content: string name })
        {
            TxtUrl.Text = url;
            if (string.IsNullOrWhiteSpace(TxtName.Text) || TxtName.Text == "Destino")
                TxtName.Text = name;
            // Focus moves to the key because a preset supplies only the server URL.
            TxtKey.Focus();
        }
    }

    /// <summary>Por si pegaron una URL entera (http://servidor:puerto) en el campo de servidor.</summary>
    private void SplitShoutcastAddress()
    {
        string text = TxtUrl.Text.Trim();
        if (!text.Contains("://"))
            text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return;
        TxtUrl.Text = uri.Host;
        if (!uri.IsDefaultPort)
            TxtPort.Text = uri.Port.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Runs before the values are read, so a pasted full URL is split into server and port
        // before validation.
        if (Kind == "SHOUTCAST")
            SplitShoutcastAddress();

        var d = new StreamDestination
        {
            Name = string.IsNullOrWhiteSpace(TxtName.Text) ? ((ComboBoxItem)CboKind.SelectedItem).Content.ToString()!.Split(' ')[0] : TxtName.Text.Trim(),
            Kind = Kind,
            Url = TxtUrl.Text.Trim(),
            Key = TxtKey.Password.Trim(),
            Port = int.TryParse(TxtPort.Text.Trim(), out int p) ? p : 0,
            Enabled = ChkEnabled.Visibility != Visibility.Visible || ChkEnabled.IsChecked == true,
            AudioKbps = int.Parse(EditorFields.Value(CboKbps, "128")),
            ShoutcastVersion = Version,
            AudioFormat = EditorFields.Value(CboFormat, "MP3"),
            StreamId = int.TryParse(TxtStreamId.Text.Trim(), out int sid) ? sid : 0,
            SourcePort = TxtSourcePort.Text.Trim().Length == 0 ? 0 : int.TryParse(TxtSourcePort.Text.Trim(), out int sp) ? sp : -1,
            AdminPassword = TxtAdmin.Password.Trim(),
            Genre = TxtGenre.Text.Trim(),
            Website = TxtWebsite.Text.Trim(),
            Public = ChkPublic.IsChecked == true,
            Mono = ChkMono.IsChecked == true,
            MetadataLatin1 = ChkLatin1.IsChecked == true
        };

        if (d.IsNdi && _canUseNdi != null && !_canUseNdi())
            return;
        // Problem returns null when the destination is acceptable; otherwise its text is shown and
        // the dialog stays open.
        string problem = StreamArgs.Problem(d);
        if (problem != null)
        {
            ThemedMessageBox.Show(this, "Revisa el destino: " + problem + ".", "Destino", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            return;
        }

        _destination.Name = d.Name;
        _destination.Kind = d.Kind;
        // Listening kinds (SRTL, HLS) drop the URL, and the key is kept only for the kinds whose
        // key panel ShowFieldsFor shows, so hidden leftovers are not stored.
        _destination.Url = d.Kind is "SRTL" or "HLS" ? string.Empty : d.Url;
        _destination.Key = d.Kind is "RTMP" or "ICECAST" or "SHOUTCAST" ? d.Key : string.Empty;
        _destination.AudioKbps = d.AudioKbps;
        _destination.Port = d.Port;
        // The NDI name is written only for NDI destinations; a blank box gets the default source
        // name.
        if (d.IsNdi)
            _destination.NdiName = string.IsNullOrWhiteSpace(TxtNdiName.Text) ? "ZENVATEC (Programa)" : TxtNdiName.Text.Trim();
        if (d.Kind == "SHOUTCAST")
        {
            _destination.ShoutcastVersion = d.ShoutcastVersion;
            _destination.AudioFormat = d.AudioFormat;
            _destination.StreamId = Math.Max(1, d.StreamId);
            _destination.SourcePort = d.ShoutcastVersion == 2 ? d.SourcePort : 0;
            _destination.AdminPassword = d.ShoutcastVersion == 2 ? d.AdminPassword : string.Empty;
            _destination.Genre = d.Genre;
            _destination.Website = d.Website;
            _destination.Public = d.Public;
            _destination.Mono = d.Mono;
            _destination.MetadataLatin1 = d.ShoutcastVersion == 1 && d.MetadataLatin1;
        }
        _destination.Enabled = d.Enabled;
        // Setting DialogResult closes the dialog; the object was already updated in place above.
        DialogResult = true;
    }
}
