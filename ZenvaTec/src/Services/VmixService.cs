using System.Net.Http;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Integración ligera con vMix vía su API HTTP.
/// No requiere el SDK oficial — usamos REST por simplicidad y robustez.
/// Si vMix no está, todo se vuelve no-op silencioso (nunca rompe la app).
/// </summary>
public class VmixService
{
    /// <summary>Una sola instancia para toda la app.</summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };

    private readonly AppSettings _settings;
    private readonly LoggingService _logger;

    /// <summary>
    /// Host and port are read on every call, so changed settings apply without recreating the
    /// service.
    /// </summary>
    private string BaseUrl => $"http://{_settings.VmixHost}:{_settings.VmixPort}/api/";

    public VmixService(AppSettings settings, LoggingService logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public async Task<bool> TestConnectionAsync()
    {
        if (!_settings.VmixEnabled) return false;
        try
        {
            // Only a success status counts. Timeouts (three seconds) and connection errors end in
            // the catch.
            var response = await _http.GetAsync(BaseUrl);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.Debug("vMix test fallido: " + ex.Message);
            return false;
        }
    }

    /// <summary>Pone "Artista - Título" en el input de texto NowPlaying de vMix.</summary>
    public async Task SendNowPlayingAsync(MediaItem item)
    {
        if (!_settings.VmixEnabled) return;
        try
        {
            // Trimming spaces and dashes drops the separator when one part is empty: artist "" and
            // title "Song" send "Song". Escaping keeps spaces and "&" from breaking the query.
            var title = Uri.EscapeDataString((item.Artist + " - " + item.Title).Trim(' ', '-'));
            var url = $"{BaseUrl}?Function=SetText&Input=NowPlaying&Value={title}";
            // A non-success status from vMix is not logged as a failure; only exceptions are.
            await _http.GetAsync(url);
            _logger.Debug("vMix NowPlaying enviado: " + title);
        }
        catch (Exception ex)
        {
            _logger.Warn("No se pudo enviar NowPlaying a vMix: " + ex.Message);
        }
    }

    public async Task TriggerInputAsync(string inputName)
    {
        if (!_settings.VmixEnabled) return;
        try
        {
            // Input names can contain spaces and symbols, so they are escaped for the query
            // string.
            var encoded = Uri.EscapeDataString(inputName);
            var url = $"{BaseUrl}?Function=ActiveInput&Input={encoded}";
            await _http.GetAsync(url);
        }
        catch (Exception ex)
        {
            _logger.Warn($"vMix TriggerInput falló: {ex.Message}");
        }
    }
}
