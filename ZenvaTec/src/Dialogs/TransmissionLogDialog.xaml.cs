using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Registro de emisión: ventana que muestra las transmisiones registradas
/// en la base de datos para un rango de fechas, por tipo, por cliente y por texto.
/// Fuente de datos: <see cref="TransmissionLogService"/> (solo lectura). El comprobante
/// del cliente (proof-of-play) se arma con lo ya registrado y no abre la reproducción.
/// </summary>
public partial class TransmissionLogDialog : Window
{
    // Tope de filas cargadas por una sola consulta. Proteje la UI si el usuario abarca meses enteros.
    private const int MaxRows = 20000;
    private const string AllClients = "Todos";
    private readonly TransmissionLogService _log;
    private readonly string _station;
    private bool _ready;
    private List<TransmissionLogEntry> _loaded = new();
    private List<TransmissionLogEntry> _shown = new();

    /// <summary>
    /// Setting the initial dates raises SelectedDateChanged, and XAML's SelectedIndex="0" on
    /// CmbType raises SelectionChanged during InitializeComponent before the other controls exist.
    /// _ready stays false until here, so the only initial query is the explicit Reload below.
    /// </summary>
    public TransmissionLogDialog(TransmissionLogService log, string station = "")
    {
        InitializeComponent();
        _log = log;
        _station = string.IsNullOrWhiteSpace(station) ? "Emisora" : station.Trim();
        DateFrom.SelectedDate = DateTime.Today;
        DateTo.SelectedDate = DateTime.Today;
        _ready = true;
        Reload();
    }

    // Cambiar una fecha consulta de nuevo; el resto de los controles filtran sobre lo cargado.
    private void Filter_Changed(object sender, EventArgs e)
    {
        // Every filter control routes here; only a date change queries the service again, while
        // type, client and text filter rows already in memory.
        if (!_ready) return;
        if (sender is DatePicker) Reload();
        else ApplyFilter();
    }

    private void Reload()
    {
        var from = (DateFrom.SelectedDate ?? DateTime.Today).Date;
        // The end becomes the last tick of the "To" day, so an entry logged at 23:59:59 on that
        // day is still included.
        var to = (DateTo.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1); // inclusive
        // If "To" is earlier than "From", the two days are swapped rather than returning an empty
        // result.
        if (to < from) (from, to) = (to.Date, from.Date.AddDays(1).AddTicks(-1));        // rango invertido: se acomoda
        _loaded = _log.Query(from, to, MaxRows);

        // Opciones de Cliente: «Todos» + los clientes presentes, sin repetir ni mayúsculas/minúsculas.
        var previous = CmbClient.SelectedItem as string;
        var clients = _loaded.Where(e => !string.IsNullOrWhiteSpace(e.Client))
                             .Select(e => e.Client!.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase)
                             .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();
        clients.Insert(0, AllClients);
        // Replacing ItemsSource and SelectedItem raises SelectionChanged; the guard stops
        // ApplyFilter from running on a half-built client list.
        _ready = false;                      // no re-filtra mientras se rearman las opciones
        CmbClient.ItemsSource = clients;
        CmbClient.SelectedItem = previous is not null && clients.Contains(previous) ? previous : AllClients;
        _ready = true;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var type = (CmbType.SelectedItem as ComboBoxItem)?.Content as string ?? AllClients; // "Todos" o el tipo elegido
        var text = TxtSearch.Text.Trim();
        IEnumerable<TransmissionLogEntry> q = _loaded;
        if (type != AllClients)
            q = q.Where(e => e.TypeDisplay == type);
        if (text.Length > 0)
            q = q.Where(e => Contains(e.ItemName, text) || Contains(e.Client, text) || Contains(e.SpotCode, text));
        var client = CmbClient.SelectedItem as string ?? AllClients;
        if (client != AllClients)                       // sin distinguir mayúsculas, tras recortar el valor guardado
            q = q.Where(e => string.Equals(e.Client?.Trim(), client, StringComparison.CurrentCultureIgnoreCase));
        BtnProof.IsEnabled = client != AllClients;      // el comprobante es por cliente, nunca «Todos»

        _shown = q.ToList();
        LogGrid.ItemsSource = _shown;
        var comerciales = _shown.Count(e => e.TypeDisplay == "Comercial");
        TxtSummary.Text = _shown.Count switch
        {
            0 => "Sin emisiones en el rango elegido.",
            _ => $"{_shown.Count} emisiones · {comerciales} spots comerciales" +
                 (_loaded.Count >= MaxRows ? $" · se muestran las {MaxRows} más recientes; achica el rango de fechas" : ""),
        };
    }

    /// <summary>
    /// A null field never matches the search text.
    /// </summary>
    private static bool Contains(string? value, string text)
        => value?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true;

    // ---- Exportar ----------------------------------------------------------
    // CSV (UTF-8 con BOM) de lo que está filtrado ahora; se abre directo en Excel. Datos ya registrados,
    // sin tocar la reproducción.
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_shown.Count == 0)
        {
            ThemedMessageBox.Show(this, "No hay registros para exportar con los filtros actuales.", "ZenvaTec");
            return;
        }
        var from = DateFrom.SelectedDate ?? DateTime.Today;
        var dlg = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"registro_transmision_{from:yyyy-MM-dd}.csv",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("Fecha;Hora;Tipo;Título;Cliente;Código;Sonó;Estado;Playlist / Tanda;Archivo");
            // Rows are written oldest first, whatever order the grid shows.
            foreach (var row in _shown.OrderBy(r => r.Timestamp))
                sb.AppendLine(string.Join(";",
                    Csv(row.Timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    Csv(row.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                    Csv(row.TypeDisplay), Csv(row.ItemName), Csv(row.Client), Csv(row.SpotCode),
                    Csv(row.DurationDisplay), Csv(row.StatusDisplay), Csv(row.PlaylistName), Csv(row.FilePath)));
            // The BOM lets Excel detect UTF-8, so accented headers such as "Título" and "Sonó"
            // display correctly.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            ThemedMessageBox.Show(this, $"Se exportaron {_shown.Count} registros.", "ZenvaTec");
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "No se pudo exportar: " + ex.Message, "ZenvaTec");
        }
    }

    // Campo CSV entre comillas, con las comillas internas duplicadas.
    internal static string Csv(string? value)
        => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

    // ---- Comprobante de emisión (proof-of-play) ------------------------------
    // Página web chica con el acuse imprimible que se le da al cliente: fecha, hora y cuña de cada
    // emisión comercial del cliente elegido. Solo usa los datos ya registrados.
    private void Proof_Click(object sender, RoutedEventArgs e)
    {
        if (CmbClient.SelectedItem is not string client || client == AllClients) return;
        // _shown is already limited to the chosen client and to any type or text filter in effect.
        var spots = _shown.Where(s => s.TypeDisplay == "Comercial").ToList();
        if (spots.Count == 0)
        {
            ThemedMessageBox.Show(this, $"No hay cuñas de «{client}» en el período elegido.", "Comprobante");
            return;
        }
        var from = (DateFrom.SelectedDate ?? DateTime.Today).Date;
        var to = (DateTo.SelectedDate ?? DateTime.Today).Date;
        // Characters not allowed in file names are removed, so "A/B" becomes "AB".
        var safe = string.Concat(client.Split(Path.GetInvalidFileNameChars()));
        var dlg = new SaveFileDialog
        {
            Filter = "Página web (*.html)|*.html",
            FileName = $"comprobante_{safe}_{from:yyyy-MM-dd}" + (to != from ? $"_al_{to:yyyy-MM-dd}" : "") + ".html",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, ProofOfPlayReport.Html(_station, client, from, to, spots),
                new UTF8Encoding(false));
            // UseShellExecute is required to open the file with the program associated with .html.
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); // se abre para imprimir
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "No se pudo crear el comprobante: " + ex.Message, "Comprobante");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
