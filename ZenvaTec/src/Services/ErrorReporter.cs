using System.Text.RegularExpressions;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Reportador silencioso y agregado de errores: se alimenta del log y, si está habilitado, manda
/// al servidor de la comunidad cada intervalo los errores agrupados aún no mandados. Nada aparece
/// en pantalla.
/// </summary>
public sealed class ErrorReporter : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    // Tope duro de grupos: sin él, un error que se repite con textos distintos llenaría la memoria.
    private const int MaxGroups = 200;

    // Singleline: el log puede traer saltos de línea dentro (un volcado de pila); lo que sigue a
    // la primera línea va a los detalles.
    private static readonly Regex LinePattern = new(
        @"^\[[^\]]+\] \[(Error|Warning)\s*\] (.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex Quoted = new("«[^»]*»", RegexOptions.Compiled);
    private static readonly Regex Digits = new(@"\d+", RegexOptions.Compiled);

    private readonly CommunityService _community;
    private readonly Func<bool> _enabled;
    private readonly object _lock = new();
    private readonly Timer _timer;
    private readonly Dictionary<string, ErrorReportItem> _pending = [];
    private int _sending;

    public ErrorReporter(LoggingService logger, CommunityService community, Func<bool> enabled)
    {
        _community = community;
        _enabled = enabled;
        logger.LogWritten += OnLog;
        // The first tick comes one full Interval after construction. The returned task is
        // discarded because SendAsync never throws.
        _timer = new Timer(_ => _ = SendAsync(), null, Interval, Interval);
    }

    public int PendingCount { get { lock (_lock) return _pending.Count; } }

    private void OnLog(object? sender, string line)
    {
        // While disabled, lines are not even recorded.
        if (!_enabled()) return;
        var match = LinePattern.Match(line);
        if (!match.Success) return;
        bool error = match.Groups[1].Value == "Error";
        string text = match.Groups[2].Value;
        var kind = Classify(text, error);
        if (kind is null) return;

        var clean = LogScrubber.Clean(text);
        int newline = clean.IndexOf('\n');
        var message = (newline < 0 ? clean : clean[..newline]).Trim();
        var details = newline < 0 ? "" : clean[(newline + 1)..].Trim();
        // Lo citado sale del mensaje; los números solo de la clave del grupo.
        message = Quoted.Replace(message, "«…»");
        // The quoted parts are masked before the 500-character cut, so the cut applies to the
        // masked text.
        if (message.Length > 500) message = message[..500];
        if (details.Length > 4000) details = details[..4000];
        // Digits only vary the key: "Fallo en pista 7" and "Fallo en pista 12" share the group
        // "error|Fallo en pista #", which keeps the first wording.
        var mask = kind + "|" + Digits.Replace(message, "#");
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            if (_pending.TryGetValue(mask, out var grupo))
            {
                // A repeat only bumps Count and LastAt. The message and details of the first
                // occurrence stay.
                grupo.Count++;
                grupo.LastAt = now;
                return;
            }
            // At the cap, new kinds of error are dropped while existing groups keep counting.
            if (_pending.Count >= MaxGroups) return;
            _pending[mask] = new ErrorReportItem
            {
                Kind = kind,
                Message = message,
                Details = details,
                Count = 1,
                FirstAt = now,
                LastAt = now,
            };
        }
    }

    private static string? Classify(string text, bool error)
    {
        // Los avisos de la propia comunidad no se reportan.
        if (text.StartsWith("Comunidad", StringComparison.Ordinal)) return null;

        bool video = text.Contains(VideoMarker) ||
                     text.Contains("decodificador de video trabado") ||
                     (text.StartsWith("Entrada «", StringComparison.Ordinal) && error);
        bool stream = text.StartsWith(StreamingPrefix, StringComparison.Ordinal) ||
                      text.StartsWith(ShoutcastPrefix, StringComparison.Ordinal) ||
                      text.Contains(EncoderMarker) || text.Contains(EncoderStartMarker);
        bool download = text.StartsWith(YouTubePrefix, StringComparison.Ordinal) &&
                        (text.Contains("descarga", StringComparison.Ordinal) ||
                         text.Contains(FailureMarker, StringComparison.Ordinal));
        // Errors are always reported, falling back to "error". Checking crash and ui first means
        // they win over video or stream.
        if (error)
        {
            if (text.StartsWith(FatalPrefix, StringComparison.Ordinal)) return "crash";
            if (text.StartsWith(UiPrefix, StringComparison.Ordinal)) return "ui";
            if (video) return "video";
            if (stream) return "stream";
            return download ? "download" : "error";
        }
        // Warnings are only reported when they match video, a stream keyword or a download;
        // everything else returns null.
        if (video) return "video";
        if (stream && (text.Contains("se cortó", StringComparison.Ordinal) ||
                       text.Contains("sin envío", StringComparison.Ordinal) ||
                       text.Contains("codificador", StringComparison.Ordinal) ||
                       text.Contains("Reintento", StringComparison.Ordinal)))
            return "stream";
        return download ? "download" : null;
    }

    /// <summary>
    /// Manda un lote de hasta 50 grupos; si no llega, el lote vuelve entero a la cola. Dos pases
    /// no se solapan (Interlocked).
    /// </summary>
    public async Task SendAsync(CancellationToken cancel = default)
    {
        // A pass that finds another one running returns at once without sending.
        if (Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            List<KeyValuePair<string, ErrorReportItem>> batch;
            lock (_lock)
            {
                // Turning reporting off drops whatever is queued at the next pass.
                if (!_enabled()) { _pending.Clear(); return; }
                batch = _pending.Take(50).ToList();
                // Groups are removed before sending, so occurrences during the request form fresh
                // groups rather than being lost.
                foreach (var (mask, _) in batch) _pending.Remove(mask);
            }
            if (batch.Count == 0) return;
            var reply = await _community.ReportAsync(batch.Select(b => b.Value), cancel).ConfigureAwait(false);
            if (reply.Ok) return;
            lock (_lock)
            {
                // Si no llega vuelve a la cola, sumándose a lo anotado mientras tanto.
                foreach (var (mask, item) in batch)
                {
                    // A returned group adds its count to a fresh one with the same key; if the cap
                    // is full, it is dropped.
                    if (_pending.TryGetValue(mask, out var fresh)) fresh.Count += item.Count;
                    else if (_pending.Count < MaxGroups) _pending[mask] = item;
                }
            }
        }
        catch
        {
            // Nunca rompe la app.
        }
        finally
        {
            Interlocked.Exchange(ref _sending, 0);
        }
    }

    /// <summary>Último envío antes de cerrar; nunca bloquea más de ~1 s.</summary>
    public void FlushOnClose()
    {
        // The timer is stopped first so no tick competes with the final send.
        _timer.Dispose();
        if (PendingCount == 0 || !_enabled()) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            // The token and the Wait share one second, so a hung request is cancelled as well as
            // abandoned. A pass already running makes this return at once.
            Task.Run(() => SendAsync(cts.Token)).Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
            // Cerrando: da igual.
        }
    }

    public void Dispose() => _timer.Dispose();

    const string VideoMarker = "vigía de la imagen";
    const string FailureMarker = "no se pudo";
    const string StreamingPrefix = "Streaming «";
    const string ShoutcastPrefix = "Shoutcast «";
    const string EncoderMarker = "el codificador se detuvo";
    const string EncoderStartMarker = "no se pudo iniciar el codificador";
    const string YouTubePrefix = "YouTube:";
    const string FatalPrefix = "Error fatal";
    const string UiPrefix = "Error de interfaz";
}
