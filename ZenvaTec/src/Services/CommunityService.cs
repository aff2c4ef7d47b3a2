/*
 * Sends community chat, support and error-report requests as JSON POSTs to the server address
 * given by the supplied function, and turns server rejection codes into notices for the user. Each
 * public request method builds a JsonObject and passes it to CallAsync. CallAsync stamps the body
 * with the licensing envelope, posts it under a per-call deadline, and wraps the parsed answer in
 * a CommunityReply. Network, cancellation and JSON failures come back as a non-ok reply with
 * reason OFFLINE instead of an exception. The connected state is shared across calls so that only
 * changes are logged, and Explain relies on MutedUntil and When to show mute deadlines in local
 * time.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Cliente de la Comunidad ELVEVAN (chat + soporte): POST /api/v1/comunidad/{action} con cuerpo JSON
/// sellado por el envoltorio de la licencia.
/// </summary>
public sealed class CommunityService
{
    /// <summary>
    /// Only quoted in the TOO_LONG notice; SendAsync and SupportSendAsync trim whitespace but do
    /// not shorten text to this length.
    /// </summary>
    public const int MaxText = 1000;
    public const int MaxLogBytes = 256 * 1024;
    /// <summary>
    /// With no client timeout, the linked token in CallAsync is the only deadline, which lets
    /// SupportLogAsync wait 60 s while other calls wait 15 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Evaluated on every call, so a changed server setting applies to the next request without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<string> _server;
    private readonly string _appVersion;
    private readonly LoggingService _logger;
    /// <summary>
    /// Null until the first request ends, so the first outcome, connected or not, is always logged
    /// by SetOnline.
    /// </summary>
    private bool? _online;

    public CommunityService(Func<string> server, string appVersion, LoggingService logger)
    {
        _server = server;
        _appVersion = appVersion;
        _logger = logger;
    }

    /// <summary>Mensajes nuevos de cada sala a partir del último id visto.</summary>
    public Task<CommunityReply> SyncAsync(IReadOnlyDictionary<string, long> last)
    {
        var seen = new JsonObject();
        // Each room maps to the last message id seen in it, for example {"general": 42}.
        foreach (var (room, id) in last) seen[room] = id;
        return CallAsync("sync", new JsonObject { ["last"] = seen });
    }

    /// <summary>Página de una sala posterior al marcador.</summary>
    public Task<CommunityReply> MessagesAsync(string room, long afterId, int limit = 100) =>
        CallAsync("messages", new JsonObject
        {
            ["room"] = room,
            ["after_id"] = afterId,
            ["limit"] = Math.Clamp(limit, 1, 100),
        });

    public Task<CommunityReply> SendAsync(string room, string text) =>
        CallAsync("send", new JsonObject { ["room"] = room, ["text"] = Trim(text) });

    public Task<CommunityReply> ReportMessageAsync(long messageId, string reason) =>
        CallAsync("report_message", new JsonObject { ["message_id"] = messageId, ["reason"] = reason });

    public Task<CommunityReply> SupportMessagesAsync(long afterId) =>
        CallAsync("support_messages", new JsonObject { ["after_id"] = afterId });

    public Task<CommunityReply> SupportSendAsync(string text) =>
        CallAsync("support_send", new JsonObject { ["text"] = Trim(text) });

    /// <summary>
    /// Resumen, log y errores recientes para Soporte ELVEVAN; 60 s de plazo, no 15.
    /// </summary>
    public Task<CommunityReply> SupportLogAsync(SupportBundle bundle) => CallAsync(
        "support_log",
        new JsonObject
        {
            ["summary"] = bundle.Summary,
            ["log_tail"] = bundle.LogTail,
            ["errors"] = string.Join("\n", bundle.Errors),
        },
        timeout: TimeSpan.FromSeconds(60));

    /// <summary>Informe agregado del reportador de errores (hasta 50 grupos por lote; lo
    /// agrupa <see cref="ErrorReporter"/>).</summary>
    public Task<CommunityReply> ReportAsync(IEnumerable<ErrorReportItem> items, CancellationToken cancel = default)
    {
        var array = new JsonArray();
        // Items beyond the first 50 are not sent by this call; message and details are cut to 500
        // and 4000 characters.
        foreach (var item in items.Take(50))
        {
            array.Add(new JsonObject
            {
                ["kind"] = item.Kind,
                ["message"] = Cut(item.Message, 500),
                ["details"] = Cut(item.Details, 4000),
                ["count"] = item.Count,
                ["first_at"] = item.FirstAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["last_at"] = item.LastAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            });
        }
        return CallAsync("report", new JsonObject { ["items"] = array }, cancel: cancel);
    }

    /// <summary>
    /// Envoltorio de peticiones del lado de la app. Nunca lanza: sin conexión (servidor caído,
    /// timeout, cancelación) es {ok:false, reason:OFFLINE}.
    /// </summary>
    private async Task<CommunityReply> CallAsync(string action, JsonObject body,
        TimeSpan? timeout = null, CancellationToken cancel = default)
    {
        try
        {
            // Stamping changes body before it is serialised, so the envelope fields travel in the
            // same JSON.
            await ZenvaTec.Services.Licensing.RequestEnvelope.StampAsync(body, _appVersion).ConfigureAwait(false);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Either the caller's token or the deadline cancels both the POST and the body read.
            cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(15));
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // TrimEnd prevents a double slash when the setting ends in "/", so "host/" and "host"
            // give the same URL.
            using var response = await Http.PostAsync($"{_server().TrimEnd('/')}/api/v1/comunidad/{action}",
                content, cts.Token).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // A malformed body throws JsonException and is treated as offline; an HTTP error
            // status with a JSON body still counts as connected.
            var node = JsonNode.Parse(raw);
            SetOnline(true);
            // Only a literal JSON true counts as success; a missing field, the string "true" or a
            // null node all give false.
            var ok = node?["ok"]?.GetValueKind() == JsonValueKind.True;
            return new CommunityReply(ok,
                ok ? "" : CommunityAuthor.Str(node, "reason_code"),
                CommunityAuthor.Str(node, "message"),
                node);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            or JsonException)
        {
            // Cancelación-por-timeout del HttpClient, envoltorio caído y JSON inválido: sin conexión.
            SetOnline(false, ex.Message);
            // Cancellation by the caller also ends here and is reported as OFFLINE.
            return new CommunityReply(false, "OFFLINE", "", null);
        }
        catch (Exception ex)
        {
            // Other exceptions are logged with the action name but leave the connected state
            // unchanged.
            _logger.Info($"Comunidad ({action}): {ex.GetType().Name}: {ex.Message}");
            return new CommunityReply(false, "OFFLINE", "", null);
        }
    }

    private void SetOnline(bool online, string? why = null)
    {
        // Repeated results with the same state are not logged again, which keeps a long outage
        // from flooding the log.
        if (_online == online) return;
        _online = online;
        _logger.Info(online ? "Comunidad: conectada"
            : $"Comunidad: sin conexión ({why}); se vuelve a intentar sola");
    }

    private static string Trim(string text) => text.Trim();
    /// <summary>
    /// Counts UTF-16 chars: a 600-char message keeps its first 500.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>Traduce el código de rechazo del servidor en un aviso para el usuario.</summary>
    public static string Explain(CommunityReply reply, CommunityMe? me = null) => reply.Reason switch
    {
        "OFFLINE" => "Sin conexión con la comunidad. Se vuelve a intentar sola.",
        "NOT_VERIFIED" =>
            "Para escribir en las salas públicas hace falta verificar tu cuenta por correo " +
            "(es gratis y una sola vez). Soporte ELVEVAN no lo pide.",
        "MUTED" => (MutedUntil(reply) ?? me?.MutedUntil) is { } until
            ? $"Silenciado por un moderador hasta {When(until)}. Mientras tanto puedes leer y escribir a Soporte ELVEVAN."
            : "Un moderador te silenció por un tiempo. Mientras tanto puedes leer y escribir a Soporte ELVEVAN."
              + Extra(reply),
        "BANNED" => "Esta PC está bloqueada en la comunidad." + Extra(reply),
        "RATE_LIMITED" => "Vas muy rápido: espera un minuto antes de mandar otro mensaje.",
        "ROOM_READ_ONLY" => "En esta sala solo publica ELVEVAN.",
        "TOO_LONG" => $"El mensaje es demasiado largo (hasta {MaxText} caracteres).",
        "CLOCK_SKEW" => "La fecha y hora de la PC no son correctas: ajústalas y vuelve a intentar.",
        "NOT_FOUND" => "Ese mensaje o esa sala ya no existe.",
        _ => string.IsNullOrWhiteSpace(reply.Message)
            ? $"El servidor no lo aceptó ({reply.Reason})." : reply.Message,
    };

    /// <summary>
    /// A value without an offset is taken as UTC; a missing or unparseable field gives null, so
    /// Explain falls back to me?.MutedUntil.
    /// </summary>
    private static DateTime? MutedUntil(CommunityReply reply) =>
        DateTime.TryParse(CommunityAuthor.Str(reply.Body, "muted_until"), null,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? at : null;

    private static string When(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // A deadline today shows only the time, such as "las 14:30"; other days add the day and a
        // month name from the current culture.
        return local.Date == DateTime.Today
            ? $"las {local:HH:mm}"
            : $"el {local:d 'de' MMMM} a las {local:HH:mm}";
    }

    /// <summary>
    /// Adds the server message after a space, or nothing when it is blank.
    /// </summary>
    private static string Extra(CommunityReply reply) =>
        string.IsNullOrWhiteSpace(reply.Message) ? "" : " " + reply.Message;
}
