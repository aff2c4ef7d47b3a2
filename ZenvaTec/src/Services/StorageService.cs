using System.IO;
using Newtonsoft.Json;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Persistencia en JSON: preferencias y sesión. Los errores se registran
/// en el log en vez de tragarse en silencio, y cada carga detallada recae
/// en valores por defecto para no perder el arranque.
/// </summary>
public class StorageService
{
    private readonly LoggingService _logger;

    public StorageService(LoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Todos los ficheros viven en App.AppDataPath.
    /// </summary>
    private static string PathOf(string fileName)
    {
        return Path.Combine(App.AppDataPath, fileName);
    }

    public AppSettings LoadSettings() => LoadObject<AppSettings>("settings.json", "preferencias");

    public void SaveSettings(AppSettings settings) => SaveObject("settings.json", settings, "preferencias");

    public SessionState LoadSession() => LoadObject<SessionState>("session.json", "sesión");

    public void SaveSession(SessionState state)
    {
        try
        {
            // The session is written as compact JSON, unlike SaveObject, which indents. A failure
            // is only logged, so callers never see an exception from here.
            WriteTextAtomically(PathOf("session.json"), JsonConvert.SerializeObject(state));
        }
        catch (Exception ex)
        {
            _logger.Error("Error guardando sesión", ex);
        }
    }

    public List<LoudnessEntry> LoadLoudness() => LoadList<LoudnessEntry>("sonoridad.json", "sonoridad");

    /// <summary>Guarda la sonoridad aparte de la sesión, omitiendo valores nulos y por defecto.</summary>
    public void SaveLoudness(IEnumerable<LoudnessEntry> entries)
    {
        try
        {
            // Skipped members come back with their class defaults when loaded. Changing a default
            // in LoudnessEntry therefore changes what older entries read back as.
            WriteTextAtomically(PathOf("sonoridad.json"), JsonConvert.SerializeObject(entries,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore }));
        }
        catch (Exception ex)
        {
            _logger.Error("Error guardando la sonoridad (sonoridad.json)", ex);
        }
    }

    public List<ScheduledEvent> LoadEvents() => LoadList<ScheduledEvent>("events.json", "eventos");

    public void SaveEvents(IEnumerable<ScheduledEvent> events) => SaveObject("events.json", events, "eventos");

    /// <summary>Historial de las últimas listas abiertas (la más reciente, primero).</summary>
    public List<string> LoadRecentPlaylists() => LoadList<string>("recent_playlists.json", "recientes");

    public void SaveRecentPlaylist(string path)
    {
        var list = LoadRecentPlaylists();
        // The match ignores case, so reopening a list moves its existing entry to the front
        // instead of adding a second copy.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        while (list.Count > 10) list.RemoveAt(list.Count - 1);
        SaveObject("recent_playlists.json", list, "recientes");
    }

    public List<InputDefinition> LoadInputs() => LoadList<InputDefinition>("inputs.json", "entradas del mezclador");

    public void SaveInputs(IEnumerable<InputDefinition> list) => SaveObject("inputs.json", list, "entradas del mezclador");

    public List<PadPage> LoadPads() => LoadList<PadPage>("botonera.json", "botonera");

    public void SavePads(IEnumerable<PadPage> pages) => SaveObject("botonera.json", pages, "botonera");

    public List<LogoOverlay> LoadLogos() => LoadList<LogoOverlay>("logos.json", "logos");

    public void SaveLogos(IEnumerable<LogoOverlay> list) => SaveObject("logos.json", list, "logos");

    public List<CGText> LoadCGTexts()
    {
        // Los textos pregrabados (Id < 0) no se leen ni se guardan en disco.
        return LoadList<CGText>("cg.json", "CG").FindAll(c => c.Id >= 0);
    }

    public void SaveCGTexts(IEnumerable<CGText> list)
    {
        // Prerecorded texts are filtered out on save as well, so they never reach cg.json whatever
        // the caller passes in.
        SaveObject("cg.json", list.Where(c => c.Id >= 0).ToList(), "CG");
    }

    public List<BannerOverlay> LoadBanners() => LoadList<BannerOverlay>("banners.json", "banners");

    public void SaveBanners(IEnumerable<BannerOverlay> list) => SaveObject("banners.json", list, "banners");

    public List<TickerOverlay> LoadTickers() => LoadList<TickerOverlay>("tickers.json", "marquesinas");

    public void SaveTickers(IEnumerable<TickerOverlay> list) => SaveObject("tickers.json", list, "marquesinas");

    public List<TimerOverlay> LoadTimers() => LoadList<TimerOverlay>("timers.json", "temporizadores");

    public void SaveTimers(IEnumerable<TimerOverlay> list) => SaveObject("timers.json", list, "temporizadores");

    public List<TemplateGraphic> LoadTemplateGraphics() => LoadList<TemplateGraphic>("plantillas.json", "plantillas");

    public void SaveTemplateGraphics(IEnumerable<TemplateGraphic> list) => SaveObject("plantillas.json", list, "plantillas");

    /// <summary>
    /// LoadStreamProfiles returns an empty list both when the file is missing and when it is
    /// unreadable. This check tells the first case apart.
    /// </summary>
    public bool HasStreamProfiles => File.Exists(PathOf("streaming.json"));

    public List<StreamProfile> LoadStreamProfiles() => LoadList<StreamProfile>("streaming.json", "perfiles de transmisión");

    public void SaveStreamProfiles(IEnumerable<StreamProfile> list) => SaveObject("streaming.json", list, "perfiles de transmisión");

    // ------------------------------------------------- Núcleo compartido -
    // Una forma de leer y otra de escribir; un error de parseo se
    // registra una sola vez y se sigue con los valores por defecto.

    /// <summary>
    /// Lee un objeto JSON. Ausente o ilegible -> instancia por defecto.
    /// </summary>
    public T LoadObject<T>(string fileName, string label) where T : new()
    {
        var path = PathOf(fileName);
        try
        {
            // The null-coalescing covers a file whose JSON is the literal null, which deserializes
            // to null rather than throwing.
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }
        catch (Exception ex)
        {
            _logger.Error($"Error cargando {label} ({fileName}); se usan valores por defecto", ex);
            // A corrupt file is left in place. The next save replaces it, and the previous
            // contents go to the .bak copy.
            return new T();
        }
    }

    /// <summary>Lista JSON, o lista vacía si no existe / es inválida.</summary>
    public List<T> LoadList<T>(string fileName, string label) => LoadObject<List<T>>(fileName, label);

    public void SaveObject(string fileName, object value, string label)
    {
        try
        {
            WriteTextAtomically(PathOf(fileName), JsonConvert.SerializeObject(value, Formatting.Indented));
        }
        catch (Exception ex)
        {
            _logger.Error($"Error guardando {label} ({fileName})", ex);
        }
    }

    /// <summary>
    /// Escritura atómica. Escribe un temporal único y hace File.Replace
    /// (con copia .bak) o Move según exista ya el destino.
    /// Reintenta hasta 3 veces con backoff corto si el fichero está en uso,
    /// y serializa los escritos dentro del proceso para que dos hilos no se
    /// pisen el `.tmp`.
    /// </summary>
    private static readonly object WriteLock = new();

    private static void WriteTextAtomically(string path, string content)
    {
        // One lock is shared by all files in the process. Another process can still write the same
        // file, so its temp name carries the process id.
        lock (WriteLock)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // The temp name includes the process id and thread id, so concurrent processes never
            // share a temp file.
            var temporal = $"{path}.{Environment.ProcessId}.{Environment.CurrentManagedThreadId}.tmp";
            // Attempts run from 1 to 4. The filter lets the first three IOExceptions retry, and
            // the fourth reaches the caller, where SaveObject and the other savers log it.
            for (int intento = 1; ; intento++)
            {
                try
                {
                    File.WriteAllText(temporal, content, System.Text.Encoding.UTF8);
                    // File.Replace needs an existing destination, so the first write uses Move.
                    // Each replace overwrites the previous .bak.
                    if (File.Exists(path))
                        File.Replace(temporal, path, path + ".bak", true);
                    else
                        File.Move(temporal, path);
                    return;
                }
                catch (IOException) when (intento < 4)
                {
#pragma warning disable CA1416
                    // Backoff is 50, 100 and 150 ms, up to 300 ms in total. The lock stays held
                    // while sleeping, so other writers wait too.
                    System.Threading.Thread.Sleep(50 * intento);
#pragma warning restore CA1416
                }
                finally
                {
                    // Si el temporal quedó huérfano por una excepción previa, no lo dejamos.
                    try { if (File.Exists(temporal)) File.Delete(temporal); } catch { }
                }
            }
        }
    }
}
