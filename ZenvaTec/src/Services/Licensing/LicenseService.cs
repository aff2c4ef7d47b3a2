using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ZenvaTec.Services.Licensing
{
/// <summary>The capabilities one edition of ZenvaTec has. A number of <b>0 means ilimitado</b>.</summary>
/// <remarks>A record with <c>init</c> (not <c>get</c>) members on purpose: the catalogue is
/// parsed once and handed to every consumer, so <c>entitlements.MaxInputs = 5;</c> would
/// compile and silently change nothing.</remarks>
public sealed record Entitlements
{
    /// <summary>The starting set: the floor a <b>saved</b> answer is clamped up to — see
    /// <see cref="AtLeastFree"/>.</summary>
    public static readonly Entitlements Free = new();

    /// <summary>How many inputs one project holds. <c>0</c> means ilimitado.</summary>
    public int MaxInputs { get; init; } = 0;

    /// <summary>
    /// The only count Free caps: one stream profile. 0 = ilimitado.
    /// </summary>
    public int MaxStreamProfiles { get; init; } = 1;

    public int MaxDestinationsPerProfile { get; init; } = 0;

    public int MaxPadPages { get; init; } = 0;

    /// <summary>Graphics a project may hold. <c>0</c> = ilimitado.</summary>
    public int MaxGraphics { get; init; } = 0;

    /// <summary>Layers above the main programa (commercial/graphic pages).</summary>
    public bool Layers { get; init; } = true;

    /// <summary>Commercial rotation per layer (auto-rotate, timed swaps).</summary>
    public bool Commercials { get; init; } = true;

    public bool WitnessRecording { get; init; } = true;

    /// <summary>Master gate: off hides ALL YouTube features.</summary>
    public bool YouTube { get; init; } = true;

    /// <summary>How many YouTube inputs a project may hold; <c>0</c> = ilimitado.</summary>
    public int MaxYouTubeInputs { get; init; } = 0;

    /// <summary>YouTube download-to-MKV.</summary>
    public bool YouTubeDownload { get; init; } = true;

    /// <summary>Capture-card HDMI output picker.</summary>
    public bool HdmiOutput { get; init; } = true;

    /// <summary>NDI output picker.</summary>
    public bool NdiOutput { get; init; } = true;

    /// <summary>Whether the Donate action is reachable.</summary>
    public bool ShowDonate { get; init; } = true;

    /// <summary>Is another one of a COUNTED feature allowed, given how many are in use? `0` is
    /// ilimitado, so a cap only ever says no.</summary>
    public static bool Fits(int max, int current) =>
        max == 0 || current < max;

    /// <summary>The booleans of a SAVED entitlements take at least <see cref="Free"/>'s value,
    /// and the counts of a concrete cap never go below it — ilimitado (0) stays.</summary>
    public Entitlements AtLeastFree() =>
        this with
        {
            MaxInputs = Max(MaxInputs, Free.MaxInputs),
            MaxStreamProfiles = Max(MaxStreamProfiles, Free.MaxStreamProfiles),
            MaxDestinationsPerProfile = Max(MaxDestinationsPerProfile, Free.MaxDestinationsPerProfile),
            MaxPadPages = Max(MaxPadPages, Free.MaxPadPages),
            MaxGraphics = Max(MaxGraphics, Free.MaxGraphics),
            Layers = Layers || Free.Layers,
            Commercials = Commercials || Free.Commercials,
            WitnessRecording = WitnessRecording || Free.WitnessRecording,
            YouTube = YouTube || Free.YouTube,
            MaxYouTubeInputs = Max(MaxYouTubeInputs, Free.MaxYouTubeInputs),
            YouTubeDownload = YouTubeDownload || Free.YouTubeDownload,
            HdmiOutput = HdmiOutput || Free.HdmiOutput,
            NdiOutput = NdiOutput || Free.NdiOutput,
        };

    /// <summary>
    /// Counts where 0 means ilimitado: either side 0 gives 0, otherwise the larger. Max(3, 5) = 5,
    /// Max(0, 5) = 0, Max(3, 0) = 0.
    /// </summary>
    internal static int Max(int a, int b) => a == 0 || b == 0 ? 0 : Math.Max(a, b);

    /// <summary>Read the <c>entitlements</c> object off a response verdict. Missing
    /// keys take Free's value, so an answer that lost a field degrades to the floor rather
    /// than to "nothing allowed".</summary>
    public static Entitlements FromJson(JsonElement e)
    {
        // Anything but a JSON number takes the fallback. A number that does not fit an int, such
        // as 2.5 or 3000000000, makes GetInt32 throw out of FromJson.
        int Int(string name, int fallback)
        {
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
            {
                return fallback;
            }
            return v.GetInt32();
        }

        // Only JSON true or false count; the string "true" takes the fallback.
        bool Bool(string name, bool fallback)
        {
            if (!e.TryGetProperty(name, out var v) ||
                v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return fallback;
            }
            return v.GetBoolean();
        }

        var free = Free;
        return new Entitlements
        {
            MaxInputs = Int("max_inputs", free.MaxInputs),
            MaxStreamProfiles = Int("max_stream_profiles", free.MaxStreamProfiles),
            MaxDestinationsPerProfile = Int("max_destinations_per_profile", free.MaxDestinationsPerProfile),
            MaxPadPages = Int("max_pad_pages", free.MaxPadPages),
            MaxGraphics = Int("max_graphics", free.MaxGraphics),
            Layers = Bool("layers", free.Layers),
            Commercials = Bool("commercials", free.Commercials),
            WitnessRecording = Bool("witness_recording", free.WitnessRecording),
            YouTube = Bool("youtube", free.YouTube),
            MaxYouTubeInputs = Int("max_youtube_inputs", free.MaxYouTubeInputs),
            YouTubeDownload = Bool("youtube_download", free.YouTubeDownload),
            HdmiOutput = Bool("hdmi_output", free.HdmiOutput),
            NdiOutput = Bool("ndi_output", free.NdiOutput),
            ShowDonate = Bool("show_donate", free.ShowDonate),
        };
    }
}

/// <summary>Client side of the ZenvaTec license server (<c>/api/v1/zenvatec/*</c>).
///
/// <para>Answers are trusted only when signed by a known key: a production key, or the public
/// test key when the configured server is a local one (loopback or a <c>.test</c> host).
/// Without any key to enforce, every feature is unlocked.</para>
/// </summary>
public sealed class LicenseService(string server, string dataFolder, string appVersion, LoggingService logger)
{
    /// <summary>The signing keys of the ZENVATEC data line, keyed by kid.</summary>
    private static readonly Dictionary<string, string> ProductionKeys = new()
    {
        ["zenvatec-v1"] = "3ptJsDtisDU1hOpZ2wi0Q0Nzm8KbikL036ObuyMq9Cs",
    };

    private const string TestKid = "zenvatec-test";
    private const string TestKey = "UYN_6ZWslYiWARvehv-powqwGtY1xnY7OLKdkFM8ly0";
    /// <summary>
    /// One client shared by every call. A 20-second timeout throws, and CallAsync reports it as no
    /// connection.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Everything unlocked, without the Donate action.</summary>
    private static readonly Entitlements ProEverything = new()
    {
        MaxInputs = 0,
        MaxStreamProfiles = 0,
        MaxDestinationsPerProfile = 0,
        MaxPadPages = 0,
        MaxGraphics = 0,
        Layers = true,
        Commercials = true,
        WitnessRecording = true,
        YouTube = true,
        MaxYouTubeInputs = 0,
        YouTubeDownload = true,
        HdmiOutput = true,
        NdiOutput = true,
        ShowDonate = false,
    };

    /// <summary>
    /// Trimmed so the endpoint URL never gets a doubled slash before "api".
    /// </summary>
    private readonly string _server = server.TrimEnd('/');
    private readonly string _cachePath = Path.Combine(dataFolder, "licencia.json");
    private readonly string _appVersion = appVersion;
    private readonly LoggingService _logger = logger;

    /// <summary>What this copy of ZenvaTec may do per the entitlements the server signed.
    /// <see cref="Entitlements.Free"/> until a valid answer says otherwise.</summary>
    public Entitlements Entitlements { get; private set; } = Entitlements.Free;

    /// <summary>
    /// Only ever "free" or "pro".
    /// </summary>
    public string Edition { get; private set; } = "free";

    /// <summary>
    /// The server's status as sent; "" when the answer has none.
    /// </summary>
    public string Status { get; private set; } = "free";

    /// <summary>True when there is a key to check answers against: a production key, or a
    /// local server signing with the test key.</summary>
    public bool Enforced => ProductionKeys.Count > 0 || IsLocalServer;

    /// <summary>
    /// A server string that does not parse as an absolute URI is never local.
    /// </summary>
    private bool IsLocalServer =>
        Uri.TryCreate(_server, UriKind.Absolute, out var uri) &&
        (uri.IsLoopback || uri.Host.EndsWith(".test", StringComparison.OrdinalIgnoreCase));

    /// <summary>End of the trial. UTC instant.</summary>
    public DateTime? TrialEnds { get; private set; }

    public DateTime? LicenseExpires { get; private set; }

    public string? AccountEmail { get; private set; }

    public bool AccountVerified { get; private set; }

    /// <summary>A hint of the license key, for the account panel and for support.</summary>
    public string? KeyHint { get; private set; }

    public string? Message { get; private set; }

    public string? MessageUrl { get; private set; }

    /// <summary>The status of a signed answer that would have moved a Pro plan to Free and was
    /// held back; null once an answer was applied.</summary>
    public string? PendingDowngrade { get; private set; }

    /// <summary>
    /// Unenforced copies are always Pro.
    /// </summary>
    public bool IsPro => !Enforced || Edition == "pro";

    /// <summary>Fires after an answer was applied.</summary>
    public event Action? Changed;

    /// <summary>The verdict cached by the last app run, so ZenvaTec says its plan before the
    /// network round trip and keeps saying it when there is no network.</summary>
    public void LoadCached()
    {
        // With no key to enforce, the cache is not read at all.
        if (!Enforced)
        {
            Edition = "pro";
            Status = "active";
            Entitlements = ProEverything;   // a source checkout is a Pro checkout
            return;
        }
        try
        {
            if (!File.Exists(_cachePath))
            {
                return;
            }
            // A missing "response" member throws here. The catch below turns that into Free, like
            // any unreadable cache.
            var doc = JsonNode.Parse(File.ReadAllText(_cachePath))!;
            var raw = doc["response"]!.GetValue<string>();
            var lastSeen = doc["last_seen"]?.GetValue<DateTime>() ?? DateTime.MinValue;
            // A clock set more than a day before the last save reads as rolled back.
            if (DateTime.UtcNow < lastSeen.AddDays(-1))
            {
                _logger.Warn("Licencia: el reloj de la PC está atrasado; se usa Free");
                return;
            }
            // A null request id: the signature and valid_until are still checked, not the echo.
            using var document = JsonDocument.Parse(raw);
            if (!Verify(document.RootElement, requestId: null, out var why))
            {
                _logger.Warn($"Licencia guardada no válida ({why}); se usa Free");
                return;
            }
            Apply(document.RootElement, cached: true);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Licencia: no se pudo leer la guardada ({ex.Message}); se usa Free");
        }
    }

    /// <summary>Query the entitlements the server signs for this installation. Returns a
    /// human message for the account panel, null when there is nothing to tell.</summary>
    public Task<string?> HelloAsync() => CallAsync("hello", new JsonObject());

    /// <summary>The account flow, over <see cref="CallAsync"/>, which stamps the request
    /// envelope and checks every answer's signature.</summary>
    public Task<string?> RegisterAsync(string email, string name, string phone, string organization, string country) =>
        CallAsync("register", new JsonObject
        {
            ["email"] = email.Trim(), ["name"] = name.Trim(), ["phone"] = phone.Trim(),
            ["organization"] = organization.Trim(), ["country"] = country.Trim(),
        }, expectState: false);

    public Task<string?> VerifyAsync(string email, string code) =>
        CallAsync("verify", new JsonObject { ["email"] = email.Trim(), ["code"] = code.Trim() });

    public Task<string?> ActivateAsync(string key) =>
        CallAsync("activate", new JsonObject { ["license_key"] = key.Trim().ToUpperInvariant() });

    /// <returns>Null when ZenvaTec says nothing (no key / nothing to report), otherwise a
    /// sentence for the account panel.</returns>
    private async Task<string?> CallAsync(string endpoint, JsonObject body, bool expectState = true)
    {
        if (!Enforced)
        {
            return null;
        }
        try
        {
            var requestId = await RequestEnvelope.StampAsync(body, _appVersion);
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{_server}/api/v1/zenvatec/{endpoint}", content);
            // The HTTP status is not checked; the body alone decides. A body that is not JSON
            // throws and reaches the no-connection message.
            var raw = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(raw);
            var data = document.RootElement;
            if (!Verify(data, requestId, out var why))
            {
                _logger.Warn($"Licencia ({endpoint}): respuesta no válida ({why})");
                return "La respuesta del servidor de licencias no es auténtica.";
            }
            // A reason_code that is not a string throws and ends in the no-connection message.
            var reason = data.TryGetProperty("reason_code", out var r) ? r.GetString() : null;
            // Only answers carrying "edition" change the plan. Register passes expectState false,
            // so its answer is never saved or applied.
            if (expectState && data.TryGetProperty("edition", out _))
            {
                // The raw signed text is stored, not the parsed state, so LoadCached verifies it
                // again on the next run.
                Save(raw);
                Apply(data, cached: false);
            }
            _logger.Info($"Licencia ({endpoint}): {reason}");
            // An unknown or missing reason gives null, so the panel shows nothing.
            return ErrorText(reason);
        }
        catch (Exception ex)
        {
            _logger.Info($"Licencia ({endpoint}): sin conexión con el servidor ({ex.Message})");
            return "No hay conexión con el servidor de licencias. ZenvaTec sigue funcionando; se vuelve a intentar solo.";
        }
    }

    /// <summary>The closed reason-code set → a sentence the human can act on.</summary>
    private static string? ErrorText(string? reason) => reason switch
    {
        "CODE_INVALID" => "El código no es correcto.",
        "CODE_EXPIRED" => "El código venció: pide otro.",
        "DEVICE_LIMIT" => "Esa licencia ya está en uso en otra PC. Libérala desde tu cuenta o escríbenos.",
        "EMAIL_ALREADY_USED_FOR_TRIAL" => "Ese correo ya usó su mes de prueba.",
        "LICENSE_REVOKED" => "Esa licencia fue anulada.",
        "LICENSE_SUSPENDED" => "Esa licencia está suspendida.",
        "LICENSE_EXPIRED" => "Esa licencia venció.",
        "LICENSE_NOT_FOUND" or "NOT_FOUND" => "No existe esa clave.",
        "RATE_LIMITED" => "Demasiados intentos seguidos: espera un minuto.",
        "CLOCK_SKEW" => "La fecha y hora de la PC no son correctas: ajústalas y vuelve a intentar.",
        "BAD_REQUEST" => "Faltan datos o están mal escritos.",
        _ => null,
    };

    /// <returns>True when the payload is TRUSTED: signed by a known kid — a production key,
    /// or the public test key when the configured server is a local one (loopback / .test) —
    /// echoing <paramref name="requestId"/> when one is given, and not past its
    /// <c>valid_until</c>.</returns>
    private bool Verify(JsonElement root, string? requestId, out string why)
    {
        why = "";
        if (!root.TryGetProperty("signature", out var sig))
        {
            why = "sin firma";
            return false;
        }
        // A missing kid becomes "", which matches no key.
        var kid = sig.TryGetProperty("kid", out var k) ? k.GetString() ?? "" : "";
        // Production kids are looked up first. The test kid counts only while the server is local,
        // so a test-signed answer from any other server is refused.
        var publicKey = ProductionKeys.TryGetValue(kid, out var production)
            ? production
            : kid == TestKid && IsLocalServer ? TestKey : null;
        if (publicKey is null)
        {
            why = $"clave desconocida «{kid}»";
            return false;
        }
        var signature = sig.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
        // The signed bytes: the envelope re-encoded without its own signature member.
        var bytes = CanonicalJson.Encode(root, exceptField: "signature");
        if (!Ed25519.Verify(Ed25519.FromBase64Url(publicKey), Encoding.UTF8.GetBytes(bytes), Ed25519.FromBase64Url(signature)))
        {
            why = "firma incorrecta";
            return false;
        }
        // Cached answers pass a null id and skip this. A request_id that is not a string makes
        // GetString throw out of Verify into the caller's catch.
        if (requestId is not null && (!root.TryGetProperty("request_id", out var echo) ||
                                      echo.GetString() != requestId))
        {
            why = "no es la respuesta a este pedido";
            return false;
        }
        // Missing or unreadable valid_until sets no age limit. A cached answer past it falls back
        // to Free on load.
        if (root.TryGetProperty("valid_until", out var until) &&
            until.TryGetDateTime(out var validUntil) && validUntil.ToUniversalTime() < DateTime.UtcNow)
        {
            why = "vencida";
            return false;
        }
        return true;
    }

    private void Apply(JsonElement root, bool cached)
    {
        var edition = Str(root, "edition");
        Entitlements entitlements =
            root.TryGetProperty("entitlements", out var e) && e.ValueKind == JsonValueKind.Object
                ? Entitlements.FromJson(e).AtLeastFree()
                : Entitlements.Free;   // pre-entitlements cache: no verdict, no features
        // A live answer that would move Pro to anything else is held: Edition and Entitlements
        // stay, but Status, dates, hints and message below still update. CallAsync has already
        // saved that answer, and a cached Apply never holds, so the next LoadCached starts from
        // it.
        if (Edition == "pro" && edition != "pro" && !cached)
        {
            PendingDowngrade = Str(root, "status");
        }
        else
        {
            // Any edition other than "pro", including a missing one, becomes "free".
            Edition = edition == "pro" ? "pro" : "free";
            // A non-Pro plan always shows Donate, whatever the answer's show_donate says.
            Entitlements = edition == "pro"
                ? entitlements
                : entitlements with { ShowDonate = true };
            PendingDowngrade = null;                 // a fresh answer says what stands now
        }
        // Runs in both branches, so a held downgrade still shows the server's status.
        Status = Str(root, "status");
        // default(JsonElement) is Undefined, so Str gives "" and Date gives null for a missing
        // block.
        var trial = root.TryGetProperty("trial", out var trialNode) ? trialNode : default;
        TrialEnds = Date(trial, "ends_at");
        var lic = root.TryGetProperty("license", out var licNode) ? licNode : default;
        LicenseExpires = Date(lic, "expires_at");
        KeyHint = Str(lic, "key_hint");
        var account = root.TryGetProperty("account", out var accountNode) ? accountNode : default;
        AccountEmail = Str(account, "email_hint");
        // Only a literal JSON true counts as verified.
        AccountVerified = account.ValueKind == JsonValueKind.Object &&
                          account.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True;
        var msg = root.TryGetProperty("message", out var msgNode) ? msgNode : default;
        Message = Str(msg, "text");
        MessageUrl = Str(msg, "url");
        // Fires on every Apply, including one that held a downgrade.
        Changed?.Invoke();
    }

    /// <summary>
    /// Never null: a missing, non-string or non-object value gives "".
    /// </summary>
    internal static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Values are brought to UTC so they compare with DateTime.UtcNow.
    /// </summary>
    internal static DateTime? Date(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String && v.TryGetDateTime(out var d)
            ? d.ToUniversalTime() : null;

    /// <summary>
    /// The file is written beside the cache and then moved over it, so a failed write leaves the
    /// old cache whole. A failure is only logged; the state in memory is still applied.
    /// </summary>
    private void Save(string raw)
    {
        try
        {
            // last_seen feeds the clock-rollback check in LoadCached.
            var file = new JsonObject { ["response"] = raw, ["last_seen"] = DateTime.UtcNow };
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, file.ToJsonString());
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Licencia: no se pudo guardar ({ex.Message})");
        }
    }
}

/// <summary>The protocol block every ZenvaTec request carries: request id, timestamp, nonce
/// and the device facts.</summary>
public static class RequestEnvelope
{
    /// <summary>The device facts, read once in the background and shared by every request.</summary>
    private static Task<DeviceFingerprint>? _device;

    /// <remarks>A faulted or cancelled read is started again; the hand-off is serialized so
    /// two callers never start two reads.</remarks>
    public static Task<DeviceFingerprint> DeviceAsync()
    {
        lock (Lock)
        {
            // A read that succeeded is reused for the life of the process.
            if (_device is null || _device.IsFaulted || _device.IsCanceled)
            {
                _device = Task.Run(DeviceFingerprint.Read);
            }
            return _device;
        }
    }

    /// <summary>Add request_id / timestamp / nonce / device / app_version and hand
    /// back the id the answer must echo. The timestamp is the client's wall clock, in UTC.</summary>
    public static async Task<string> StampAsync(JsonObject body, string appVersion)
    {
        // The first request waits for the device read. A faulted read throws here, the caller
        // reports no connection, and the next call starts a new read.
        var device = await DeviceAsync();
        // A new id for each request; Verify refuses an answer that does not echo it.
        var requestId = Guid.NewGuid().ToString();
        body["request_id"] = requestId;
        body["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        // 16 bytes, 32 hex lowercase characters, no delimiters.
        body["nonce"] = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        body["device"] = new JsonObject
        {
            ["fingerprint"] = device.Fingerprint,
            ["parts"] = new JsonObject
            {
                ["machine"] = device.Machine,
                ["board"] = device.Board,
                ["disk"] = device.Disk,
                ["mac"] = device.Mac,
            },
            ["machine_name"] = device.MachineName,
            ["os"] = device.Os,
            ["app_version"] = appVersion,
        };
        return requestId;
    }

    // Guards the hand-off only: grab the task under the lock, await it outside.
    private static readonly object Lock = new();
}
}

namespace ZenvaTec.Models
{

/// <summary>ZenvaTec's words for what playback does after a commercial break.</summary>
public static class AfterBreakText
{
    public const int DefaultRewindSeconds = 2;

    /// <summary>
    /// Any value other than NextTrack or RestartTrack, undefined ones included, reads as
    /// continuing.
    /// </summary>
    public static string Describe(AfterBreak after) => after switch
    {
        AfterBreak.NextTrack => "sigue con la siguiente pista",
        AfterBreak.RestartTrack => "reinicia la pista",
        _ => "continúa donde iba",
    };
}
}
