/*
 * Manages the auxiliary players: it creates, renames, deletes and restores them from a JSON
 * definitions file, and keeps a separate .m3u backup of each player's list. Attach subscribes to
 * each player's PlaylistChanged and records the player in a dirty set. Save empties that set by
 * writing the backups, then rewrites the JSON only when forced or when a signature built from the
 * definition fields differs from the last one. The host must call Tick regularly: it runs due
 * timed stops and calls an unforced Save on every tenth call. ExecuteAsync runs scheduled events
 * by loading content through Load and starting through StartWithinWindow, which may register a
 * stop time.
 */
using System.Collections.ObjectModel;
using System.IO;
using ZenvaTec.Engine;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Los reproductores AUX de la antena: crear, borrar, restaurar y ejecutar eventos. Las definiciones van en un
/// JSON; cada lista además tiene su respaldo .m3u aparte.
/// </summary>
public sealed class AuxService
{
    private const string DefinitionsFile = "reproductores-aux.json";
    /// <summary>
    /// Tick counts calls up to this value, then resets the counter and calls Save without force, so
    /// the JSON is written only if the signature changed.
    /// </summary>
    private const int SaveEveryTicks = 10; // cada 10 Tick se persiste
    private readonly MixEngine _engine;
    private readonly StorageService _storage;
    private readonly MetadataService _metadata;
    private readonly LoggingService _log;
    private readonly Func<CrossfadeProfile> _music;
    private readonly string _backupFolder;
    private int _ticks;
    /// <summary>
    /// Players whose list changed since the last Save. The PlaylistChanged handler from Attach
    /// fills it, and Save empties it after writing the backups.
    /// </summary>
    private readonly HashSet<AuxPlayer> _dirtyLists = [];
    /// <summary>
    /// Pending timed stops for each player. StartWithinWindow sets them and Tick consumes them; an
    /// AuxStop event or Delete removes them.
    /// </summary>
    private readonly Dictionary<AuxPlayer, (DateTime End, int FadeMs, string EventName)> _stopAt = [];
    /// <summary>
    /// Signature of the last JSON written or restored. Restore sets it so that an unforced Save
    /// skips rewriting unchanged definitions.
    /// </summary>
    private string _signature = "";

    public ObservableCollection<AuxPlayer> Players { get; } = [];

    public AuxService(MixEngine engine, StorageService storage, MetadataService metadata, LoggingService log,
        Func<CrossfadeProfile> music, string appDataPath)
    {
        _engine = engine;
        _storage = storage;
        _metadata = metadata;
        _log = log;
        _music = music;
        _backupFolder = Path.Combine(appDataPath, "listas");
    }

    /// <summary>Se anuncia cada AUX nuevo, creado o restaurado.</summary>
    public event Action<AuxPlayer>? Added;
    public event Action<AuxPlayer>? Removed;

    public AuxPlayer? Find(Guid id) => Players.FirstOrDefault(p => p.Definition.Id == id);
    /// <summary>
    /// A string that does not parse as a Guid yields null instead of throwing.
    /// </summary>
    public AuxPlayer? Find(string id) => Guid.TryParse(id, out var g) ? Find(g) : null;

    /// <summary>
    /// The backup name uses the Id, so renaming a player keeps the same backup file.
    /// </summary>
    private string BackupOf(AuxPlayer p) => Path.Combine(_backupFolder, $"aux-{p.Definition.Id}.m3u");

    /// <summary>Crea un reproductor AUX con el nombre dado (o el siguiente «AUX n» libre).</summary>
    public AuxPlayer Create(string? name = null)
    {
        // Finds the lowest free "AUX n", ignoring case. For example, with "AUX 1" and "AUX 3"
        // present, n ends at 2. The number is used only when the given name is blank.
        var n = 1;
        while (Players.Any(p => p.Name.Equals($"AUX {n}", StringComparison.OrdinalIgnoreCase))) n++;
        var player = Attach(new AuxDefinition { Name = string.IsNullOrWhiteSpace(name) ? $"AUX {n}" : name.Trim() });
        _log.Info("AUX creado: «" + player.Name + "»");
        Save(force: true);
        return player;
    }

    private AuxPlayer Attach(AuxDefinition definition)
    {
        var player = new AuxPlayer(definition, _engine, new PlaylistService(_metadata, _log), _log, _music);
        player.List.PlaylistChanged += (_, _) => _dirtyLists.Add(player);
        Players.Add(player);
        Added?.Invoke(player);
        return player;
    }

    public void Delete(AuxPlayer player)
    {
        // Clearing the pending stop and the dirty mark first keeps Tick from stopping a deleted
        // player and keeps Save from recreating its backup.
        _stopAt.Remove(player);
        _dirtyLists.Remove(player);
        // Stops with no fade before the player is removed and disposed.
        player.StopAsync(0);
        Players.Remove(player);
        player.Dispose();
        try { File.Delete(BackupOf(player)); } catch { /* ya no estaba */ }
        _log.Info("AUX eliminado: «" + player.Name + "»");
        Removed?.Invoke(player);
        Save(force: true);
    }

    public void Rename(AuxPlayer player, string name)
    {
        // Blank names are ignored, and the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        _log.Info($"AUX renombrado: «{player.Name}» → «{name.Trim()}»");
        player.Definition.Name = name.Trim();
        player.ApplyLevel();
        Save(force: true);
    }

    /// <summary>Quiénes del Centro de control usan este AUX: eventos que lo llaman y el perfil pineado a él.</summary>
    public static List<string> UsedBy(Guid id, IEnumerable<ScheduledEvent> events, IEnumerable<StreamProfile> profiles)
        => events.Where(e => e.Player == id.ToString()).Select(e => "Evento «" + e.Name + "»")
            .Concat(profiles.Where(p => p.SourceAuxId == id).Select(p => "Perfil «" + p.Name + "»")).ToList();

    public void OpenPlaylist(AuxPlayer player, string path)
    {
        player.List.LoadFromM3U(path);
        // The recorded path lets Restore fall back to this file when no backup exists.
        player.Definition.Path = path;
        player.ResetPosition();
        Save(force: true);
    }

    public void SavePlaylistAs(AuxPlayer player, string path)
    {
        player.List.SaveToM3U(path);
        player.Definition.Path = path;
        Save(force: true);
    }

    public void Restore()
    {
        foreach (var definition in _storage.LoadList<AuxDefinition>(DefinitionsFile, "reproductores AUX"))
        {
            try
            {
                var player = Attach(definition);
                // Prefers the per-player backup, then the definition's own playlist path. If
                // neither exists, the player starts with an empty list.
                var source = File.Exists(BackupOf(player)) ? BackupOf(player)
                    : File.Exists(definition.Path) ? definition.Path : "";
                if (source.Length > 0) player.List.LoadFromM3U(source);
                // Loading the list raises PlaylistChanged. Removing the dirty mark keeps the next
                // Save from rewriting the backup that was just read.
                _dirtyLists.Remove(player);
                player.ResumeSession();
            }
            catch (Exception ex) { _log.Error("No se pudo restaurar el AUX «" + definition.Name + "»", ex); }
        }
        if (Players.Count > 0) _log.Info($"Sesión restaurada: {Players.Count} AUX");
        // Sets the baseline after all players are attached, so the first unforced Save writes
        // nothing unless something changed.
        _signature = Signature();
    }

    public void Tick()
    {
        // ¿Hubo hora de salida?
        foreach (var (player, (end, fade, eventName)) in _stopAt.ToList())
            if (DateTime.Now >= end)
            {
                _stopAt.Remove(player);
                _log.Info($"Evento «{eventName}»: hora de salida, Stop de «{player.Name}»");
                player.StopAsync(fade);
            }

        if (++_ticks < SaveEveryTicks) return;
        _ticks = 0;
        Save();
    }

    /// <summary>Persiste el JSON de los AUX y respalda en silencio las listas que cambiaron.</summary>
    public void Save(bool force = false, bool operatorClosed = false)
    {
        // Every player's session is saved on each call, before the signature is computed, whether
        // or not the JSON is rewritten.
        foreach (var p in Players) p.SaveSession(operatorClosed);
        foreach (var p in _dirtyLists.ToList())
        {
            try
            {
                Directory.CreateDirectory(_backupFolder);
                p.List.SaveToM3U(BackupOf(p));
            }
            catch (Exception ex) { _log.Error("No se pudo respaldar la lista de «" + p.Name + "»", ex); }
        }
        // The set is cleared even when a backup failed, so that list is not retried until it
        // changes again.
        _dirtyLists.Clear();
        var signature = Signature();
        if (!force && signature == _signature) return;
        _signature = signature;
        _storage.SaveObject(DefinitionsFile, Players.Select(p => p.Definition).ToList(), "reproductores AUX");
    }

    /// <summary>
    /// Position counts only while WasPlaying and only in whole seconds, so playback alone changes
    /// the signature about once per second. For example, 61500 ms gives 61.
    /// </summary>
    private string Signature() => string.Join("|", Players.Select(p =>
        $"{p.Definition.Id};{p.Definition.Name};{p.Definition.Target};{p.Definition.DeviceId};"
        + $"{p.Definition.GainDb};{p.Definition.Muted};{p.Definition.Ducking};{p.Definition.Loop};{p.Definition.Shuffle};"
        + $"{p.Definition.Crossfade};{p.Definition.Path};{p.Definition.Index};{p.Definition.File};"
        + $"{p.Definition.WasPlaying};{(p.Definition.WasPlaying ? p.Definition.PositionMs / 1000L : 0L)}"));

    /// <summary>Un turno del programador para un AUX. El Stop del evento lo hace el AUX, con su fundido.</summary>
    public async Task ExecuteAsync(ScheduledEvent ev)
    {
        var player = Find(ev.Player);
        if (player == null)
        {
            _log.Warn("Evento «" + ev.Name + "»: su AUX ya no existe; se salta");
            return;
        }
        if (ev.Type == EventType.AuxStop)
        {
            _stopAt.Remove(player);
            _log.Info($"Evento «{ev.Name}»: Stop de «{player.Name}»");
            // Also cancels any pending timed stop. The fade applies only in FadeOutThenStart mode;
            // otherwise the stop is immediate.
            await player.StopAsync(ev.EntryMode == EventEntryMode.FadeOutThenStart ? ev.TransitionDurationMs : 0);
            return;
        }
        if (!Load(player, ev)) return; // sin nada válido que reproducir: Stop, no arrancar con lo que había encima
        _log.Info($"Evento «{ev.Name}» en «{player.Name}»");
        // A playing player in WaitForTrackEnd mode does not start now; the start is handed to
        // AfterTrack.
        if (player.State == AuxPlayState.Playing && ev.EntryMode == EventEntryMode.WaitForTrackEnd)
            player.AfterTrack = () => StartWithinWindow(player, ev); // arranca al terminar la canción en curso
        else
        {
            if (player.State == AuxPlayState.Playing && ev.EntryMode == EventEntryMode.FadeOutThenStart)
                await player.StopAsync(Math.Max(250, ev.TransitionDurationMs));
            StartWithinWindow(player, ev);
        }
    }

    /// <summary>El arranque del evento: reproducir arrancando de la primera y, si el evento tiene hora de fin y no se
    /// repite, programar la hora de salida.</summary>
    private void StartWithinWindow(AuxPlayer player, ScheduledEvent ev)
    {
        player.PlayFromStart();
        // Only events with an end time that do not repeat get a timed stop.
        if (ev.EndTime is { } end && ev.RepeatEveryMinutes == 0)
        {
            var stopAt = DateTime.Today + end;
            // An end time that has already passed today moves to tomorrow. For example, an end of
            // 02:00 reached at 23:00 stops at 02:00 the next day, while an end of 18:00 reached at
            // 17:00 stops today.
            if (stopAt <= DateTime.Now) stopAt = stopAt.AddDays(1);
            // Tick uses this fade, which is at least 500 ms.
            _stopAt[player] = (stopAt, Math.Max(500, ev.TransitionDurationMs), ev.Name);
        }
    }

    private bool Load(AuxPlayer player, ScheduledEvent ev)
    {
        switch (ev.Type)
        {
            case EventType.Playlist:
            case EventType.PlaylistBreak:
                if (!File.Exists(ev.TargetPath)) { _log.Warn("Evento «" + ev.Name + "»: no se encontró " + ev.TargetPath); return false; }
                // Returns before the path is cleared below, so the opened playlist's file path
                // stays in the definition.
                OpenPlaylist(player, ev.TargetPath); // abre y persiste
                return true;
            case EventType.SingleFile:
            case EventType.Jingle:
            case EventType.Files:
                {
                    // Missing files are dropped. If none remain, the method returns false and the
                    // player's current list is left untouched.
                    var files = ev.TargetFiles().Where(File.Exists).ToList();
                    if (files.Count == 0) { _log.Warn("Evento «" + ev.Name + "»: sus archivos no existen"); return false; }
                    player.List.Clear();
                    player.List.AddFiles(files);
                    break;
                }
            case EventType.RandomFolder:
                player.List.Clear();
                // A single RandomFile entry stands for the whole folder, with a fixed placeholder
                // path.
                player.List.Items.Add(new PlaylistItem
                {
                    EntryKind = PlaylistEntryKind.RandomFile,
                    FilePath = "zenvatec://azar",
                    Folder = ev.TargetPath,
                    Title = "Al azar: " + SpecialEntries.FolderName(ev.TargetPath),
                });
                break;
            default:
                _log.Warn("Evento «" + ev.Name + "»: ese tipo no se usa en un AUX; se salta");
                return false;
        }
        // Cleared for content built from files or a folder, so Restore relies on the backup rather
        // than an older playlist path.
        player.Definition.Path = ""; // la lista ya no es la de un archivo guardado
        player.ResetPosition();
        return true;
    }

    /// <summary>Al apagar la app: guarda todo, con la marca de si lo cerró el operador.</summary>
    public void Shutdown(bool operatorClosed) => Save(force: true, operatorClosed);
}
