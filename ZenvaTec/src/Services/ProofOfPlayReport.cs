/*
 * Builds a printable HTML proof-of-play page for one advertiser. The given spots are sorted by air
 * time and each becomes a numbered table row, under a header naming the station, the client and
 * the period. A line with the spot count and the summed airtime follows, and a footer stamped with
 * the local time the page was made.
 */
using System.Globalization;
using System.Text;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Comprobante de emisión para un anunciante: página imprimible con cada cuña emitida del
/// cliente en el período, con la emisora, la fecha, la hora y lo que duró al aire.
/// </summary>
public static class ProofOfPlayReport
{
    /// <summary>
    /// Spots are not filtered here: every entry passed in becomes a row, and from and to only label
    /// the period.
    /// </summary>
    public static string Html(string station, string client, DateTime from, DateTime to, IEnumerable<TransmissionLogEntry> spots)
    {
        // Solo lo que el HTML no admite suelto: la página va en UTF-8 y los acentos quedan tal cual.
        static string H(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        // Materialised once because the rows are walked three times: the table, the sum and the
        // count.
        var rows = spots.OrderBy(s => s.Timestamp).ToList();
        // A single day shows one date; otherwise both dates joined by «al».
        var period = from.Date == to.Date
            ? from.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : $"{from:dd/MM/yyyy} al {to:dd/MM/yyyy}";

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"es\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>Comprobante de emisión · {H(client)}</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#222}"
                      + "h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;font-weight:normal;margin:0 0 20px;color:#555}"
                      + "table{border-collapse:collapse;width:100%;font-size:13px}th,td{border:1px solid #bbb;padding:4px 8px;text-align:left}"
                      + "th{background:#eee}.total{margin-top:16px;font-weight:bold}.pie{margin-top:40px;font-size:12px;color:#777}"
                      + "@media print{body{margin:0}}</style></head><body>");
        sb.AppendLine($"<h1>Comprobante de emisión · {H(station)}</h1>");
        sb.AppendLine($"<h2>Cliente: <b>{H(client)}</b> · Período: {H(period)}</h2>");
        sb.AppendLine("<table><thead><tr><th>#</th><th>Fecha</th><th>Hora</th><th>Cuña</th><th>Código</th><th>Duración</th><th>Estado</th><th>Tanda</th></tr></thead><tbody>");
        var n = 0;
        foreach (var s in rows)
        {
            // The row number counts from 1 in air order, and date and time use the invariant
            // culture so separators don't follow the machine's settings.
            sb.AppendLine($"<tr><td>{++n}</td><td>{s.Timestamp.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}</td>"
                          + $"<td>{s.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}</td><td>{H(s.ItemName)}</td>"
                          + $"<td>{H(s.SpotCode)}</td><td>{H(s.DurationDisplay)}</td><td>{H(s.StatusDisplay)}</td><td>{H(s.PlaylistName)}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
        // Seconds are summed and then rounded to whole seconds, e.g. 3725.6 s gives 3726 s,
        // printed as 01:02:06.
        var total = TimeSpan.FromSeconds(Math.Round(rows.Sum(s => s.DurationPlayed)));
        // Hours come from TotalHours, so a total past a day keeps counting, e.g. 90000 s shows
        // 25:00:00.
        sb.AppendLine($"<p class=\"total\">Total: {rows.Count} emisiones · {(int)total.TotalHours:00}:{total.Minutes:00}:{total.Seconds:00} al aire</p>");
        sb.AppendLine($"<p class=\"pie\">Emitido por {H(station)} el {DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}, según el registro de emisión.</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }
}
