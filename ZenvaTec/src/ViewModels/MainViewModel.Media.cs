/*
 * Handles the media side of the main view model. It moves old single-destination streaming
 * settings into a stream profile and switches manual music ducking. It says the time and the
 * weather on air through the audio engine's pads, and fills weather variables for templates. It
 * also forwards engine and player events to the logger and the UI thread. Time and weather audio
 * share the `_timeVoices` clip cache. `_timeVoice` and `_weatherVoice` keep the last pad started,
 * so a new announcement is skipped while one is still playing. Weather audio comes from clips in a
 * folder when one matches, or else from a Windows-voice WAV written under the app data folder.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Licensing;

namespace ZenvaTec.ViewModels;

public partial class MainViewModel
{
    private static readonly CultureInfo LogCulture = CultureInfo.GetCultureInfo("es-ES");
    private static readonly TimeSpan RelocateTimeLimit = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan FixRowsPause = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan NoticeDuration = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FailureSkipDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MediaRetryInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxResumeAge = TimeSpan.FromHours(6);

    /// <summary>Pasa la configuración de transmisión antigua a un perfil «Principal».</summary>
    private void MigrateOldStreamingSettings()
    {
        // Nothing is migrated while any stream profile already exists.
        if (Storage.HasStreamProfiles) return;
        var s = Settings;
        // Only the old active type is turned into a destination. SRT is skipped when its URL
        // contains the loopback address, UDP needs a non-blank URL and RTMP needs a key. RTMP is
        // named YouTube only when the URL contains "youtube", and this check is case-sensitive.
        // Any other type gives null, and then nothing is migrated.
        StreamDestination? dest = s.StreamingType switch
        {
            "SRT" when !s.StreamingSrtUrl.Contains("127.0.0.1")
                => new StreamDestination { Name = "SRT", Kind = "SRT", Url = s.StreamingSrtUrl },
            "UDP" when !string.IsNullOrWhiteSpace(s.StreamingUdpUrl)
                => new StreamDestination { Name = "UDP", Kind = "UDP", Url = s.StreamingUdpUrl },
            "RTMP" when !string.IsNullOrWhiteSpace(s.StreamingKey)
                => new StreamDestination
                {
                    Name = s.StreamingUrl.Contains("youtube") ? "YouTube" : "RTMP",
                    Kind = "RTMP",
                    Url = s.StreamingUrl,
                    Key = s.StreamingKey,
                },
            _ => null,
        };
        if (dest is null) return;

        // For example, "1920x1080" gives 1080p and "854x480" gives 480p. Any other text, including
        // an empty one, gives 720p.
        var resolution = s.StreamingResolution.Contains("1080") ? "1080p"
                       : s.StreamingResolution.Contains("480") ? "480p"
                       : "720p";
        Streaming.Profiles.Add(new StreamProfile
        {
            Name = "Principal",
            Resolution = resolution,
            Fps = s.StreamingFps,
            VideoKbps = s.StreamingBitrate,
            WasRunning = s.StreamingEnabled,
            Destinations = new List<StreamDestination> { dest },
        });
        Streaming.Save();
        Logger.Info("Transmisión: la configuración anterior pasó al perfil «Principal» (" + dest.KindName + ")");
    }

    /// <summary>Pisador manual: baja la música mientras está activo.</summary>
    public bool PisadorOn
    {
        get => Engine.Audio.ManualDuck;
        set
        {
            // Setting the same value does nothing, so a repeated binding write raises no extra
            // notification or log line.
            if (Engine.Audio.ManualDuck == value) return;
            Engine.Audio.ManualDuck = value;
            OnPropertyChanged(nameof(PisadorOn));
            Logger.Info(value ? $"Pisador: música {Settings.DuckDb} dB abajo" : "Pisador: música arriba");
        }
    }

    public void TogglePisador() => PisadorOn = !PisadorOn;

    public string TimeVoicesFolder
    {
        get => TimeAnnouncer.FolderOr(Settings.TimeVoicesFolder);
        set
        {
            // La carpeta incluida se guarda como vacía.
            Settings.TimeVoicesFolder = string.Equals(value, TimeAnnouncer.BundledFolder, StringComparison.OrdinalIgnoreCase) ? "" : value;
            Storage.SaveSettings(Settings);
            // The clip cache shared with the weather voice is emptied, so clips are loaded again
            // after the folder changes.
            _timeVoices.Clear();
            OnPropertyChanged(nameof(TimeVoicesFolder));
        }
    }

    /// <summary>Dice la hora al aire. Devuelve null si salió (o ya estaba sonando), o el motivo del fallo.</summary>
    public async Task<string?> SayTimeAsync()
    {
        // An announcement that is still playing makes this return null without starting another
        // one, so callers treat it as success.
        if (_timeVoice is { Finished: false }) return null;
        var folder = TimeVoicesFolder;
        var now = DateTime.Now;
        var files = TimeAnnouncer.FilesFor(folder, now);
        if (files.Count == 0)
        {
            Logger.Warn($"Hora: no hay voz para las {now:HH} en «{folder}»");
            // Returns the reason instead of throwing; the UI shows it. The hour is printed as two
            // digits, e.g. "09".
            return $"No hay voz para las {now:HH} en la carpeta:\n{folder}";
        }
        try
        {
            // Files load on the thread pool, off the calling thread. Each path is read once into
            // `_timeVoices` and joined in the order FilesFor returned.
            var clips = await Task.Run(() => files.Select(f => _timeVoices.GetOrAdd(f, ClipSound.Load)).ToList());
            _timeVoice = Engine.Audio.Pads.Play(ClipSound.Join(clips), 1f, false, true);
            Logger.Info($"Hora al aire: {now:HH:mm} ({string.Join(" + ", files.Select(f => Path.GetFileNameWithoutExtension(f)))})");
            return null;
        }
        catch (Exception ex)
        {
            // Any load or play failure is logged, and its message is returned as the error instead
            // of being thrown.
            Logger.Warn("Hora: no se pudo decir (" + ex.Message + ")");
            return ex.Message;
        }
    }

    /// <summary>
    /// Created on first use. The lambda makes the service read the current Settings each time, even
    /// if the object is replaced.
    /// </summary>
    public WeatherService Weather => _weather ??= new WeatherService(() => Settings, Logger);

    /// <summary>
    /// Scheduled events and on-air announcements write to separate WAV files, so neither overwrites
    /// the other's prepared audio.
    /// </summary>
    private static string WeatherClipPath(bool forEvent)
        => Path.Combine(App.AppDataPath, forEvent ? "clima_evento.wav" : "clima.wav");

    /// <summary>Prepara la locución del clima: clips de la carpeta si los hay; si no, la frase con la voz de Windows.</summary>
    public async Task<(WeatherVoice? Voice, string? Error)> PrepareWeatherAsync(bool forEvent = false)
    {
        // Checks run in a fixed order: configuration, then a reading, then folder clips, then the
        // synthesized phrase. Each path returns either a voice or an error.
        if (!Weather.IsConfigured)
            return (null, "Elige la ciudad o escribe la temperatura y la humedad a mano en Reproducción → Ajustes del clima.");

        var reading = await Weather.GetAsync(false);
        if (reading is null)
            return (null, "No llegó el dato del clima (sin internet). Puedes escribir los valores a mano en Ajustes del clima.");

        var clips = WeatherService.ClipsFor(Settings.WeatherVoicesFolder, reading);
        if (clips.Count > 0)
        {
            var names = string.Join(" + ", clips.Select(c => Path.GetFileNameWithoutExtension(c)));
            Logger.Info($"Clima: {reading.Summary} ({reading.Source}; clips {names})");
            return (new WeatherVoice(clips, names), null);
        }

        // The warning is logged only when a folder is set but has no matching clip. With no
        // folder, falling back to synthesis is silent.
        if (!string.IsNullOrWhiteSpace(Settings.WeatherVoicesFolder))
            Logger.Warn("Clima: la carpeta de clips no tiene uno para " + reading.Summary + "; se lee con la voz de Windows");

        var phrase = WeatherService.Phrase(Settings.WeatherTemplate, reading, Settings.WeatherCity);
        if (!SpeechSynth.IsAvailable)
            return (null, "Windows no tiene voces para leer texto (SAPI).");

        var path = WeatherClipPath(forEvent);
        try
        {
            // Synthesis runs on the thread pool and rewrites the same WAV path on every call. The
            // voice actually used is returned and logged.
            var voiceName = await Task.Run(() => SpeechSynth.ToWav(phrase, Settings.WeatherVoice, path));
            Logger.Info($"Clima: «{phrase}» ({reading.Summary}, {reading.Source}; voz: {voiceName})");
            return (new WeatherVoice(new[] { path }, phrase), null);
        }
        catch (Exception ex)
        {
            Logger.Warn("Clima: no se pudo leer la frase (" + ex.Message + ")");
            return (null, "No se pudo leer la frase con la voz de Windows: " + ex.Message);
        }
    }

    public async Task<string?> SayWeatherAsync()
    {
        // Same guard as the time announcement: while the last weather pad is still playing,
        // nothing is prepared or played.
        if (_weatherVoice is { Finished: false }) return null;
        var (voice, error) = await PrepareWeatherAsync(false);
        if (voice is null) return error;
        try
        {
            var clip = await Task.Run(() => LoadJoined(voice.Files));
            _weatherVoice = Engine.Audio.Pads.Play(clip, 1f, false, true);
            Logger.Info("Clima al aire: " + voice.Phrase);
            return null;
        }
        catch (Exception ex)
        {
            Logger.Warn("Clima: no se pudo decir (" + ex.Message + ")");
            return ex.Message;
        }
    }

    /// <summary>Escucha previa del clima por el cue.</summary>
    public async Task<string?> PreviewWeatherAsync()
    {
        var (voice, error) = await PrepareWeatherAsync(false);
        if (voice is null) return error;
        try
        {
            var clip = await Task.Run(() => LoadJoined(voice.Files));
            // Stops every cue pad first, so only this preview is heard. It does not set
            // `_weatherVoice`, so it never blocks an on-air announcement.
            Engine.Audio.Cue.Pads.StopAll();
            Engine.Audio.Cue.Pads.Play(clip, 1f, false, false);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private ClipSound LoadJoined(IReadOnlyList<string> files)
    {
        // A single file is read fresh and bypasses the cache, so a synthesized WAV rewritten at
        // the same path plays its new content. Several files go through the shared cache and are
        // joined in order.
        if (files.Count == 1) return ClipSound.Load(files[0]);
        return ClipSound.Join(files.Select(f => _timeVoices.GetOrAdd(f, ClipSound.Load)).ToList());
    }

    private async Task PrepareEventWeatherAsync(ScheduledEvent ev)
    {
        // Cleared first, so an event that does not say the weather, or whose preparation fails,
        // keeps no clips from an earlier run.
        ev.PreparedClips = null;
        if (!ev.SaysWeather) return;
        var (voice, error) = await PrepareWeatherAsync(true);
        if (voice is null)
            Logger.Warn($"Evento «{ev.Name}»: el clima no sale ({error})");
        // On failure this stays null, so the event goes ahead without weather after the warning.
        ev.PreparedClips = voice?.Files;
    }

    /// <summary>Valor de una variable de clima para las plantillas: ciudad, temp o hum.</summary>
    private string? WeatherVariable(string key)
    {
        WeatherService.Reading? reading;
        switch (key)
        {
            case "ciudad":
                // Keeps the text before the first comma, e.g. "Madrid, ES" gives "Madrid".
                return Settings.WeatherCity.Split(',')[0].Trim();
            case "temp":
            case "hum":
                if (Settings.WeatherManual)
                {
                    // Manual values are wrapped in a fresh reading stamped now, so they are never
                    // treated as stale.
                    reading = new WeatherService.Reading(Settings.WeatherManualTemp, Settings.WeatherManualHumidity, DateTime.Now, "a mano");
                }
                else
                {
                    reading = Weather.Last;
                    // Dato viejo o ausente: se pide otro en segundo plano y se usa el que hay.
                    if ((reading is null || DateTime.Now - reading.At >= WeatherService.Refresh) && Weather.IsConfigured)
                        _ = Weather.GetAsync(false);
                }
                break;
            default:
                // An unknown key gives null, which is distinct from the empty text returned when
                // there is no reading.
                return null;
        }
        if (reading is null) return "";
        // Math.Round uses banker's rounding, so 21.5 gives 22 and 22.5 also gives 22. Invariant
        // culture keeps the text free of culture-specific formatting.
        return key == "temp"
            ? Math.Round(reading.TempC).ToString(CultureInfo.InvariantCulture)
            : reading.Humidity.ToString(CultureInfo.InvariantCulture);
    }

    private void ShowWarn(string m) => Logger.Warn(m);

    private void OnYouTubeFolder(string f) { if (Settings is not null) { Settings.YouTubeFolder = f; SaveSettings(); } }

    private void LogWarning(string m) => Logger.Warn(m);

    private void OnYouTubeCookies(string b) { if (Settings is not null) { Settings.YouTubeCookiesBrowser = b; SaveSettings(); } }

    private void OnEngineLog(ZenvaTec.Engine.EngineLogLevel level, string message)
    {
        // El motor habla en lenguaje del dominio; aquí se traduce a los niveles del logger.
        switch (level)
        {
            case ZenvaTec.Engine.EngineLogLevel.Error:
                Logger.Error(message);
                break;
            case ZenvaTec.Engine.EngineLogLevel.Warning:
                Logger.Warn(message);
                break;
            default:
                Logger.Info(message);
                break;
        }
    }

    private void ShowError(string msg)
    {
        // Posted without waiting. If there is no current Application, the notice is dropped.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => ShowOperatorNotice(msg)));
    }

    private ResolvedStream ResolveInput(InputDefinition d)
        => YouTubeService.Resolve(d.Source, d.Quality, Engine.Format.Height, Logger);

    private PlaylistService GetPlaylistService() => new(Metadata, Logger);

    /// <summary>
    /// Creates a default brand on first access and stores it in Settings, so later calls return the
    /// same object.
    /// </summary>
    private BrandTheme GetBrand() => Settings.Brand ??= new BrandTheme();

    private AppSettings GetSettings() => Settings;

    private Entitlements GetEntitlements() => License.Entitlements;

    private bool IsAutomationOnAir()
        => Playback.IsPlaying && ReferenceEquals(Engine.Video.Program, Playback.Automation);

    private void OnCoverArtChanged(object? sender, EventArgs e)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(ShowCoverArt))));

    private void OnTrackStarted(object? sender, EventArgs e)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // A track start does not overwrite the commercial or filler status; any other status
            // becomes playing.
            if (PlaybackStatus != "COMERCIAL" && PlaybackStatus != "RELLENO")
                PlaybackStatus = "REPRODUCIENDO";
            OnTrackStartedOk();
        }));

    private void OnPaused(object? sender, EventArgs e)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() => PlaybackStatus = "PAUSADO"));

    private void OnStopped(object? sender, EventArgs e)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() => PlaybackStatus = "DETENIDO"));

    private void OnTrackError(object? sender, string msg)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            HandleTrackFailure("VLC no pudo reproducirlo (" + msg + ")", false)));

    private void OnDocumentChanged(PlaylistDocument doc)
    {
        // Only changes to the on-air document refresh these summary properties; edits to other
        // open lists raise nothing.
        if (!ReferenceEquals(doc, Lists.OnAir)) return;
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(TotalDurationText));
        OnPropertyChanged(nameof(NextTitle));
        OnPropertyChanged(nameof(NextArtist));
    }

    private void OnOnAirDocumentChanged(PlaylistDocument doc) => OnOnAirListChanged();

    /// <summary>Punto al que volver tras una tanda.</summary>
    private sealed class BreakReturnPoint
    {
        public PlaylistItem? Item;
        public long PositionMs;
        public int Volume;
        public bool WasAutoMode;
        public AfterBreak After;
        public int RewindSeconds;
        public string? GoNextReason;
        public bool Idle;
        /// <summary>
        /// Holds the list and its file state from before the break, so the previous playlist can be
        /// restored afterwards.
        /// </summary>
        public List<PlaylistItem>? Items;
        public string? PlaylistPath;
        public string? SettingsPlaylistPath;
        public bool IsPlaylistFromFile;
        public bool PlaylistDirty;
        public string Name = "";
        public string FilePath = "";
        /// <summary>
        /// -1 means no position in the list has been recorded.
        /// </summary>
        public int Index = -1;
    }

    /// <summary>
    /// Phrase holds either the joined clip names or the spoken sentence, and is used for logging.
    /// </summary>
    public sealed record WeatherVoice(IReadOnlyList<string> Files, string Phrase);

    /// <summary>
    /// Each kind has an explicit numeric value, so its number stays fixed if members are reordered.
    /// </summary>
    private enum LoudKind
    {
        Music = 0,
        Spot = 1,
        Movie = 2,
        Random = 3,
    }
}
