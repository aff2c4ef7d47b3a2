using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Licensing;
using ZenvaTec.Services.Streaming;

namespace ZenvaTec.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>Vuelve a poner en la lista al aire los ítems guardados en memoria antes del corte o del evento.</summary>
    private void RestoreListInMemory(BreakReturnPoint rp)
    {
        Lists.OnAir.Loading = true;
        try
        {
            using (Playlist.BeginBulk())
            {
                Playlist.Items.Clear();
                foreach (var item in rp.Items) Playlist.Items.Add(item);
            }
            CurrentPlaylistPath = rp.PlaylistPath ?? "";
            // A null saved path keeps the current LastPlaylistPath instead of clearing it, while a
            // null PlaylistPath becomes "".
            Settings.LastPlaylistPath = rp.SettingsPlaylistPath ?? Settings.LastPlaylistPath;
            Settings.IsPlaylistFromFile = rp.IsPlaylistFromFile;
            SaveSettings();
        }
        finally { Lists.OnAir.Loading = false; }
        IsPlaylistDirty = rp.PlaylistDirty;
        // SessionDirty is forced on so the next session save rewrites this tab's working copy.
        Lists.OnAir.SessionDirty = true;
        Logger.Info($"Vuelve la lista anterior desde la memoria ({PlaylistItems.Count} ítems)");
    }

    /// <summary>Espera a que la reproducción esté sonando y haya pasado de <paramref name="atLeastMs"/>. False si se cambió de pista o se agotó el tiempo.</summary>
    private async Task<bool> WaitForPlaybackAsync(int generation, long atLeastMs, int timeoutMs)
    {
        // Polls every 40 ms against the wall clock until the timeout.
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (DateTime.Now < until)
        {
            // The generation is checked first, so a track change returns false even while
            // something plays.
            if (generation != _playGeneration) return false;
            // Math.Max makes a negative threshold act as 0, so at least 1 ms must have played.
            if (Playback.GetState() == PlaybackState.Playing && Playback.GetTimeMs() > Math.Max(0L, atLeastMs)) return true;
            await Task.Delay(40);
        }
        return false;
    }

    /// <summary>Si el operador eligió una pista durante un corte, el corte se abandona. False si hay corte y la elección no fue explícita.</summary>
    private bool LeaveBreakForOperator(PlaylistItem chosen, bool explicitChoice)
    {
        // Outside a break the operator's choice always proceeds.
        if (!Commercial.IsInCommercialBreak) return true;
        if (!explicitChoice) return false;
        Logger.Info($"Corte «{Commercial.CurrentBreak?.Name}» abandonado: el operador puso «{chosen.DisplayTitle}»");
        Commercial.CancelBreak();
        var interrupted = _breakReturn?.Item;
        // The interrupted item goes back to the queue unless it is the one just chosen.
        if (interrupted != null && interrupted.Status == PlaylistItemStatus.Interrupted && !ReferenceEquals(interrupted, chosen))
            interrupted.Status = PlaylistItemStatus.InQueue;
        _breakReturn = null;
        // Overlays resume only if this break suspended them.
        if (_breakSuspendedOverlays) Graphics.ResumeOverlays();
        _breakSuspendedOverlays = false;
        return true;
    }

    private static string FormatPosition(long ms)
    {
        var time = TimeSpan.FromMilliseconds(Math.Max(0L, ms));
        // Negative values show as zero. Example: 65,000 ms gives "01:05" and 3,725,000 ms gives
        // "1:02:05".
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    // ------------------------------------------------------------------
    //  Licencia
    // ------------------------------------------------------------------

    public LicenseService License { get; private set; } = null!;

    /// <summary>Buscador de actualizaciones — null hasta que se inicia.</summary>
    public UpdateService? Updates { get; private set; }

    /// <summary>Banda de la ventana: «Nueva versión X · Actualizar ahora».</summary>
    public string UpdateBadge => Updates?.Pending is { } a ? $"Nueva versión {a.Version} · Actualizar ahora" : "";
    public bool ShowUpdateBadge => Updates?.Pending is not null;

    /// <summary>
    /// Three parts of the assembly version: major.minor.build.
    /// </summary>
    public static string AppVersion =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public Entitlements Entitlements => License.Entitlements;
    /// <summary>
    /// With enforcement off there is no badge; any edition other than "pro" shows FREE.
    /// </summary>
    public string LicenseBadge => License.Enforced ? (License.Edition == "pro" ? "PRO" : "FREE") : "";
    public string LicenseDetail
    {
        get
        {
            if (!License.Enforced) return "";
            if (License.Edition != "pro")
                return "ZenvaTec Free: gratis para siempre. Clic para ver las ediciones.";
            if (License.Status == "trial" && License.TrialEnds is { } d)
            {
                // Days round up and never go below 0. Example: 1.2 days left shows 2; a past end
                // shows 0.
                var days = Math.Max(0, (int)Math.Ceiling((d - DateTime.UtcNow).TotalDays));
                return $"ZenvaTec Pro de prueba: {(days == 1 ? "queda 1 día" : $"quedan {days} días")}. Clic para ver tu licencia.";
            }
            return "ZenvaTec Pro. Clic para ver tu licencia.";
        }
    }
    public bool ShowLicenseBadge => License.Enforced;
    public bool ShowDonate => License.Enforced && License.Entitlements.ShowDonate;

    private void StartLicense()
    {
        // A trailing slash is ignored when comparing, so the saved value is replaced with or
        // without one.
        if (Settings.LicenseServer.TrimEnd('/') == "https://old-licensing.example")
            Settings.LicenseServer = "https://licensing.example";
        License = new LicenseService(Settings.LicenseServer, App.AppDataPath, AppVersion, Logger);
        License.LoadCached();
        // Updates are queued onto the UI dispatcher; without a current application nothing is
        // raised.
        License.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
        {
            OnPropertyChanged(nameof(LicenseBadge));
            OnPropertyChanged(nameof(LicenseDetail));
            OnPropertyChanged(nameof(ShowDonate));
            OnPropertyChanged(nameof(Entitlements));
            // Commercials follow the entitlements on every license change.
            Commercial.Allowed = Entitlements.Commercials;
        }));
        Logger.Info(License.Enforced ? "Licencia: " + LicenseBadge : "Licencia: sin servidor de licencias todavía (todo habilitado)");
    }

    /// <summary>
    /// En segundo plano: revisa si hay versión nueva y, con licencia, le avisa al servidor una vez
    /// al día que esta instalación está viva.
    /// </summary>
    private void CheckLicenseInBackground()
    {
        Updates = new UpdateService(Logger);
        Updates.Ready += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
        {
            OnPropertyChanged(nameof(UpdateBadge));
            OnPropertyChanged(nameof(ShowUpdateBadge));
        }));
        Updates.Start();
        // The update check is already started, so it runs even when the license is not enforced.
        if (!License.Enforced) return;
        _ = License.HelloAsync();   // Primer latido.
        // A DispatcherTimer, so the daily heartbeat runs on the UI thread.
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _licenseTimer.Tick += (_, _) => _ = License.HelloAsync();
        _licenseTimer.Start();
    }

    private PlaylistItem? ListStartItem()
    {
        if (_listStart == null) return null;
        // Si lo que suena ya es un ítem de la lista (se arrancó en el medio), no hay nada pendiente de arrancar.
        if (_currentItem != null && PlaylistItems.Contains(_currentItem)) { _listStart = null; return null; }
        // If the stored start item was removed, the first item is used; an empty list gives null.
        return PlaylistItems.Contains(_listStart) ? _listStart : PlaylistItems.FirstOrDefault();
    }

    /// <summary>Si la lista está sonando ahora mismo: algo cargado (suene o esté en pausa) o parada en un corte.</summary>
    public bool IsSounding(PlaylistDocument doc)
    {
        var active = _currentItem is { Status: PlaylistItemStatus.Playing or PlaylistItemStatus.Interrupted };
        // A playing or interrupted item counts for whichever open list contains it.
        if (active && doc.Items.Contains(_currentItem!)) return true;
        return ReferenceEquals(doc, Lists.OnAir)
               && (Playback.IsPlaying || Commercial.IsInCommercialBreak || active);
    }

    private void OnOnAirListChanged()
    {
        foreach (var p in new[] { nameof(CurrentPlaylistPath), nameof(PlaylistTitle), nameof(PlaylistDisplayTitle),
                                  nameof(IsPlaylistDirty), nameof(ItemCount), nameof(TotalDurationText), nameof(NextTitle), nameof(NextArtist) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Pone una lista al aire: sus ítems pasan a ser la lista activa del control.
    /// Con <paramref name="now"/> arranca de inmediato;
    /// sin eso, empieza por <paramref name="start"/> cuando termine lo que suena ahora mismo.
    /// </summary>
    public void PutListOnAir(PlaylistDocument doc, PlaylistItem? start = null, bool now = false)
    {
        // Lists that are not open tabs are ignored.
        if (!Lists.Documents.Contains(doc)) return;
        // Una pista que estaba en otra lista no se va a encontrar en esta: se empieza por lo primero.
        if (start != null && !doc.Items.Contains(start)) start = null;
        // Already on air: only "now" does anything, and the list itself is not switched.
        if (ReferenceEquals(doc, Lists.OnAir))
        {
            if (now) { var first = start ?? doc.Items.FirstOrDefault(); if (first != null) Play(first); }
            return;
        }

        var oldDoc = Lists.OnAir;
        bool soundingOld = IsSounding(oldDoc);
        // Items marked Next in the old list go back to InQueue before the switch.
        foreach (var marked in oldDoc.Items.Where(i => i.Status == PlaylistItemStatus.Next)) marked.Status = PlaylistItemStatus.InQueue;
        Lists.SetOnAir(doc);
        _listStart = start ?? doc.Items.FirstOrDefault();

        Logger.Info($"Lista al aire: «{doc.Name}» (antes «{oldDoc.Name}»)"
                    + (now ? ", ya" : soundingOld ? ", al terminar la pista que suena" : "")
                    + (_listStart is { } s ? "; empieza por «" + s.DisplayTitle + "»" : "; está vacía"));

        // With "now" but an empty list, it falls back to updating the next status.
        if (now && _listStart != null) Play(_listStart);
        else UpdateNextStatus();
        OnOnAirListChanged();
    }

    /// <summary>Pestaña nueva vacía, con el nombre que le corresponde por número. Devuelve la pestaña.</summary>
    public PlaylistDocument NewList()
    {
        var doc = Lists.Add();
        Logger.Info("Pestaña nueva: «" + doc.Name + "»");
        return doc;
    }

    /// <summary>
    /// Abre una lista en pestaña. Si ya estaba abierta, se va a su pestaña (con
    /// <paramref name="reload"/> se recarga del archivo, conservando si estaba al aire).
    /// Si la pestaña activa está vacía y no corresponde a ningún archivo, se usa esa para no
    /// dejar una en blanco suelta.
    /// </summary>
    public PlaylistDocument OpenList(string path, bool reload = false)
    {
        var existing = FindOpenList(path);
        if (existing != null && !reload) { Lists.Active = existing; return existing; }

        var cur = Lists.Active;
        // A blank tab is reused only if it has no items, no file and no unsaved changes. Otherwise
        // a new tab is added.
        var target = existing
                     ?? ((cur.Items.Count == 0 && !cur.HasFile && !cur.IsDirty) ? cur : Lists.Add());

        target.Loading = true;
        try
        {
            target.Service.LoadFromM3U(path);
            target.Path = path;
            target.CustomName = null;
        }
        finally { target.Loading = false; target.IsDirty = false; target.SessionDirty = true; }
        Lists.Active = target;

        Storage.SaveRecentPlaylist(path);
        if (ReferenceEquals(target, Lists.OnAir)) { UpdateNextStatus(); OnOnAirListChanged(); }
        return target;
    }

    /// <summary>La pestaña donde ya hay abierto ese archivo, o null.</summary>
    public PlaylistDocument? FindOpenList(string path) =>
        Lists.Documents.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Guarda una lista en un archivo (la vincula). Si cambia el archivo, el nombre auto vuelve solo.</summary>
    public void SaveList(PlaylistDocument doc, string path)
    {
        doc.Service.SaveToM3U(path);
        // Paths are compared ignoring case, so re-saving to the same file with different casing
        // keeps the custom name.
        if (!string.Equals(doc.Path, path, StringComparison.OrdinalIgnoreCase))
        { doc.Path = path; doc.CustomName = null; }
        doc.IsDirty = false;
        doc.SessionDirty = true;
        Storage.SaveRecentPlaylist(path);
        if (ReferenceEquals(doc, Lists.OnAir)) OnOnAirListChanged();
    }

    /// <summary>Cierra una pestaña.</summary>
    public void CloseList(PlaylistDocument doc)
    {
        var wasOnAir = ReferenceEquals(doc, Lists.OnAir);
        Logger.Info("Pestaña cerrada: «" + doc.Name + "»");
        Lists.Remove(doc);
        // Closing the on-air tab drops the pending start and refreshes what comes next.
        if (wasOnAir) { _listStart = null; UpdateNextStatus(); OnOnAirListChanged(); }
    }

    /// <summary>Pone o quita el nombre fijo de una pestaña.</summary>
    public void RenameList(PlaylistDocument doc, string? name)
    {
        doc.CustomName = name;
        doc.SessionDirty = true;
        if (ReferenceEquals(doc, Lists.OnAir)) OnOnAirListChanged();
    }

    // --- Sesión de pestañas ---

    /// <summary>Carpeta con la copia de trabajo de las listas sin archivo.</summary>
    private static string ListsBackupFolder => System.IO.Path.Combine(App.AppDataPath, "listas");

    /// <summary>Copia de trabajo propia de una pestaña, con nombre fijo por Id.</summary>
    private static string BackupOf(PlaylistDocument doc) => System.IO.Path.Combine(ListsBackupFolder, doc.Id + ".m3u");

    /// <summary>Guarda las pestañas abiertas y la copia de trabajo de las que no tienen archivo o tienen cambios.</summary>
    private void SaveListsSession()
    {
        var state = new PlaylistTabsState
        {
            Active = Lists.Documents.IndexOf(Lists.Active), OnAir = Lists.Documents.IndexOf(Lists.OnAir),
        };
        foreach (var doc in Lists.Documents)
        {
            // Only tabs with items that are unsaved or have no file get a working copy. Empty tabs
            // store Backup as "", so any earlier copy of theirs is deleted as stale.
            bool backup = (doc.IsDirty || !doc.HasFile) && doc.Items.Count > 0;
            var backupPath = BackupOf(doc);
            // The copy is rewritten only if the tab changed since the last session save or the
            // file is gone.
            if (backup && (doc.SessionDirty || !File.Exists(backupPath)))
            {
                Directory.CreateDirectory(ListsBackupFolder);
                doc.Service.SaveToM3U(backupPath);
            }
            // Cleared for every tab, with or without a backup, so the next save writes only tabs
            // touched after this one.
            doc.SessionDirty = false;
            state.Tabs.Add(new PlaylistTabState
            {
                Id = doc.Id, Path = doc.Path, CustomName = doc.CustomName, DefaultName = doc.DefaultName,
                Dirty = doc.IsDirty, Backup = backup ? backupPath : "",
            });
        }
        // Si nada cambió desde la última vez, no se vuelve a escribir.
        var signature = string.Join("|", state.Tabs.Select(t => $"{t.Id};{t.Path};{t.CustomName};{t.DefaultName};{t.Dirty};{t.Backup}"))
                        + $"|{state.Active}|{state.OnAir}";
        if (signature == _listsSignature) return;
        _listsSignature = signature;
        Storage.SaveObject(ListsFile, state, "pestañas");
        // Stale copies are deleted only after the new state is saved. A file survives only if some
        // tab's Backup path equals it, ignoring case.
        DeleteStaleBackups(state);
    }

    /// <summary>Se borran las copias de las pestañas que ya no están (cerradas o recién guardadas a un archivo).</summary>
    private static void DeleteStaleBackups(PlaylistTabsState state)
    {
        try
        {
            if (!Directory.Exists(ListsBackupFolder)) return;
            foreach (var file in Directory.GetFiles(ListsBackupFolder, "*.m3u"))
                if (!state.Tabs.Any(t => string.Equals(t.Backup, file, StringComparison.OrdinalIgnoreCase)))
                    File.Delete(file);
        }
        catch { /* Basura en la carpeta — no cuesta nada. */ }
    }

    /// <summary>Abre las pestañas guardadas del último cierre. False si no había nada que restaurar.</summary>
    private bool RestoreListsSession()
    {
        if (!File.Exists(System.IO.Path.Combine(App.AppDataPath, ListsFile))) return false;
        var state = Storage.LoadObject<PlaylistTabsState>(ListsFile, "pestañas");
        if (state.Tabs.Count == 0) return false;
        int restored = 0;
        for (int i = 0; i < state.Tabs.Count; i++)
        {
            var tab = state.Tabs[i];
            // The first saved tab reuses the document already at index 0; the others are added
            // after it.
            var doc = i == 0 ? Lists.Documents[0] : Lists.Add(false, tab.DefaultName);
            if (!string.IsNullOrEmpty(tab.Id)) doc.Id = tab.Id;
            if (!string.IsNullOrEmpty(tab.DefaultName)) doc.DefaultName = tab.DefaultName;
            doc.Loading = true;
            try
            {
                // The working copy wins over the linked file, so unsaved edits come back. With
                // neither file the tab stays empty but keeps its Path.
                var src = File.Exists(tab.Backup) ? tab.Backup : File.Exists(tab.Path) ? tab.Path : "";
                if (src.Length > 0) doc.Service.LoadFromM3U(src);
                else if (tab.Path.Length > 0) Logger.Warn("Pestaña «" + (tab.CustomName ?? tab.Path) + "»: el archivo ya no está");
                doc.Path = tab.Path;
                doc.CustomName = tab.CustomName;
                restored++;
            }
            catch (Exception ex) { Logger.Error($"No se pudo restaurar la pestaña {i + 1}", ex); }
            finally { doc.Loading = false; doc.IsDirty = tab.Dirty; doc.SessionDirty = false; }
        }
        var docs = Lists.Documents;
        // Clamp keeps saved indices in range; a stored -1 from IndexOf becomes the first tab.
        Lists.SetOnAir(docs[Math.Clamp(state.OnAir, 0, docs.Count - 1)]);
        Lists.Active = docs[Math.Clamp(state.Active, 0, docs.Count - 1)];
        Logger.Info($"Sesión restaurada: {restored} pestañas; al aire «{Lists.OnAir.Name}» ({PlaylistItems.Count} ítems)");
        return true;
    }

    // ------------------------------------------------------------------
    //  Entradas en vivo (switcher)
    // ------------------------------------------------------------------

    /// <summary>Pone al aire la entrada en vivo del ítem y cuenta su tiempo; al terminar sigue la lista.</summary>
    private void PlayLiveInput(PlaylistItem item)
    {
        var tile = Switcher.Tiles.FirstOrDefault(t => t.Input.Definition.Id == item.InputId);
        if (tile == null) { HandleTrackFailure("la entrada en vivo ya no existe en el mezclador", true); return; }

        // Order matters: power the source, stop file playback, then switch the input to air.
        if (!tile.IsEnabled) Switcher.SetPower(tile, true);          // Prende la fuente si estaba apagada.
        Playback.Stop();                                             // La pista anterior sale del al-aire.
        Switcher.TakeInputToAir(tile, "playlist: «" + item.DisplayTitle + "»");

        _liveStartedAt = DateTime.Now;
        _liveLength = PlannedLength(item);
        _liveOnAir = true;
        PlaybackStatus = "EN VIVO";
        Logger.Info($"Al aire en vivo: {item.DisplayTitle} ({_liveLength.TotalMinutes:0} min)");

        int gen = _playGeneration;
        // Any previous live timer is stopped so only one counts down.
        _liveTimer?.Stop();
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _liveTimer.Tick += (_, _) =>
        {
            // The generation captured at start stops this timer once another track is played.
            if (gen != _playGeneration) { _liveTimer?.Stop(); return; }
            // Ticks come once a second, so the live block can end up to about a second late.
            if (DateTime.Now - _liveStartedAt < _liveLength) return;
            _liveTimer?.Stop();
            item.Status = PlaylistItemStatus.Played;
            Logger.Info("Terminó el tiempo en vivo de " + item.DisplayTitle);
            AdvanceAfterTrack();
        };
        _liveTimer.Start();
    }

    /// <summary>Cuánto dura un ítem en vivo: hasta su hora «Hasta», si no su duración, si no media hora.</summary>
    private static TimeSpan PlannedLength(PlaylistItem item)
    {
        // Priority: the «Hasta» time first, then a positive Duration, then 30 minutes.
        if (item.Until is not { } until)
            return item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.FromMinutes(30);
        var end = DateTime.Today + until;
        // Same rollover: Until 00:15 at 23:45 gives 30 minutes, not a negative length.
        if (end <= DateTime.Now) end = end.AddDays(1);
        return end - DateTime.Now;
    }

    private void ReturnFromLiveInput()
    {
        _liveTimer?.Stop();
        // The timer always stops, but the switcher goes back to automation only if live input was
        // on air.
        if (!_liveOnAir) return;
        _liveOnAir = false;
        Switcher.TakeAutomationToAir("sigue la playlist");          // La automatización vuelve a ser la fuente al aire.
    }

    /// <summary>Para el cronómetro del programa en vivo sin cambiar el aire ni la programación.</summary>
    private void StopLiveTimer()
    {
        _liveTimer?.Stop();
        _liveOnAir = false;
    }

    /// <summary>Prende de antemano la fuente del próximo ítem en vivo si está apagada.</summary>
    private void PrepareNextLiveInput(PlaylistItem? next)
    {
        if (next == null || !next.IsLiveInput) return;
        var tile = Switcher.Tiles.FirstOrDefault(t => t.Input.Definition.Id == next.InputId);
        if (tile != null && !tile.IsEnabled) Switcher.SetPower(tile, true);
    }

    /// <summary>
    /// El reloj de la barra cuando lo que está al aire es el programa en vivo.
    /// False si no hay LIVE al aire — el reloj sigue con la pista de siempre.
    /// </summary>
    private bool UpdateLiveProgress()
    {
        if (!_liveOnAir || _currentItem is not { IsLiveInput: true }) return false;
        var elapsed = DateTime.Now - _liveStartedAt;
        var remain = _liveLength - elapsed;
        if (remain < TimeSpan.Zero) remain = TimeSpan.Zero;
        ElapsedTime = ZenvaTec.Helpers.TimeFormatter.FormatDuration(elapsed);
        RemainingTime = "-" + ZenvaTec.Helpers.TimeFormatter.FormatDuration(remain);
        // Progress is capped at 100, and a zero length gives 0 instead of dividing by zero.
        ProgressPercent = _liveLength.TotalMilliseconds > 0 ? Math.Min(100, elapsed.TotalMilliseconds / _liveLength.TotalMilliseconds * 100.0) : 0;
        return true;
    }

    /// <summary>
    /// Se recuerda adónde volver cuando termine un evento con hora de salida: la lista que sonaba antes.
    /// </summary>
    private void RememberReturnPoint(ScheduledEvent ev, BreakReturnPoint? point)
    {
        // Events without an end time, or that repeat, clear any pending return.
        if (ev.EndTime is not { } returnAt || ev.RepeatEveryMinutes > 0) { _eventReturn = null; return; }
        var endsAt = DateTime.Today + returnAt;
        // An end time that has already passed today, or is exactly now, means tomorrow. Example:
        // until 01:00 set at 23:30 means 1.5 h from now.
        if (endsAt <= DateTime.Now) endsAt = endsAt.AddDays(1);

        // Si ya había un punto de vuelta pendiente, se conserva.
        point = _eventReturn?.Point ?? point ?? CaptureReturnPoint(ev.Name, ev.AfterEvent, ev.RewindSeconds, true);
        MarkInterrupted(point);
        _eventReturn = (point, endsAt, ev.Name);
        Logger.Info($"Evento «{ev.Name}» hasta las {returnAt:hh\\:mm}: después vuelve la playlist anterior");
    }

    /// <summary>Vuelve, si ya pasó la hora y no hay corte encima.</summary>
    private void CheckEventEnd()
    {
        if (_eventReturn is not { } pending) return;
        if (DateTime.Now < pending.EndsAt) return;
        // During a break nothing is cleared, so the next call checks again.
        if (Commercial.IsInCommercialBreak) return;     // Con un corte al aire se espera a que termine.
        _eventReturn = null;
        _ = EndTimedEventAsync(pending.Point, pending.Name);
    }

    private async Task EndTimedEventAsync(BreakReturnPoint point, string name)
    {
        try
        {
            Logger.Info("Hora de salida del evento «" + name + "»");
            // A cancelled fade is ignored so the return still happens.
            try { await Playback.FadeOutAndStopAsync(1500); } catch (OperationCanceledException) { }
            ReturnFromLiveInput();
            // With no saved items there is nothing to restore, so the on-air list just advances.
            if (point.Items == null || point.Items.Count == 0)
            {
                // Sin lista previa sigue la lista al aire.
                Logger.Warn("No hay playlist anterior a la que volver: sigue la del evento");
                PlayNext();
                return;
            }
            await ReturnToAsync(point);
            Logger.Info("Vuelve la playlist " + Path.GetFileName(point.PlaylistPath ?? "") + " donde iba");
        }
        catch (Exception ex) { Logger.Error("Error volviendo del evento «" + name + "»", ex); }
    }

    // ------------------------------------------------------------------
    //  Normalización de volumen
    // ------------------------------------------------------------------

    /// <summary>Lo guardado de la normalización; se crea al primer uso.</summary>
    private LoudnessSettings Ld => Settings.Loudness ??= new LoudnessSettings();

    /// <summary>El interruptor del programa entero.</summary>
    public bool LoudnessEnabled => Ld.Enabled;

    /// <summary>Lo que se le está sumando a la pista que está sonando ahora (0 si no se le aplica nada).</summary>
    public double CurrentTrackGainDb => _appliedGainPath != null && _appliedGainPath == Playback.CurrentFile ? _appliedGainDb : 0;

    private void InitLoudness()
    {
        _loudCache = new LoudnessCache(Storage);
        _loudScanner = new LoudnessScanner(_loudCache, () => FfmpegLocator.Resolve(Settings.FfmpegPath), Logger);
        // En el perfil de ahorro, las mediciones con FFmpeg esperan mientras se transmite o se graba.
        _loudScanner.MustWait = () => Services.Performance.Current == PerformanceProfile.Saver
                                          && (Streaming.IsStreaming || Recording.IsRecording);
        _loudScanner.Measured += path => System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(() => OnLoudnessMeasured(path)));
        Playback.TrackGain = TrackGainFor;
        Lists.OnAirChanged += _ => PlanLoudness();

        _loudTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        _loudTimer.Tick += (_, _) => { PlanLoudness(); RefreshGainColumn(); };
        _loudTimer.Start();
        _loudScanner.Enabled = Ld.Enabled;
        if (Ld.Enabled) Logger.Info($"Normalizar: encendido, objetivo {Ld.TargetLufs} LUFS ({_loudCache.Count} archivos en la caché)");
    }

    private void ShutdownLoudness()
    {
        _loudTimer?.Stop();
        _loudScanner?.Dispose();
        _loudCache?.Dispose();
    }

    /// <summary>
    /// Converts dB to linear amplitude: -6 dB gives about 0.501, +6 dB about 1.995, and 0 dB
    /// exactly 1.
    /// </summary>
    private static float Lin(double db) => (float)Math.Pow(10, db / 20);
    /// <summary>dB con signo para el log.</summary>
    private static string LogDb(double v) => v.ToString("+0.0;-0.0;0.0", LogCulture);

    /// <summary>
    /// Every kind other than Spot, Movie and Random falls under the Music switch.
    /// </summary>
    private bool Excluded(LoudKind kind) => (kind == LoudKind.Spot ? !Ld.Spots : kind == LoudKind.Movie ? !Ld.Movies : kind == LoudKind.Random ? !Ld.RandomFolder : !Ld.Music);
    private static string KindName(LoudKind kind) => kind == LoudKind.Spot ? "Spots" : kind == LoudKind.Movie ? "Películas y series" : kind == LoudKind.Random ? "Carpeta aleatoria" : "Música";

    /// <summary>Si un archivo cae en «películas y series» según las reglas de contenido y lo marcado para ese archivo.</summary>
    public bool IsMovie(string path, bool isVideo, TimeSpan duration)
        => (Settings.ContentRules ??= new ContentRules()).IsMovie(path, isVideo, duration, _loudCache.Get(path)?.Content ?? ContentKind.Auto);

    /// <summary>Igual con el ítem de la lista.</summary>
    public bool IsMovie(PlaylistItem item) => IsMovie(item.FilePath, item.Type == MediaType.Video, item.Duration);

    /// <summary>
    /// RandomFile entries take precedence over the movie rules. Without an item, the path is judged
    /// as non-video with zero duration.
    /// </summary>
    private LoudKind KindOf(PlaylistItem? item, string path)
        => item?.EntryKind == PlaylistEntryKind.RandomFile ? LoudKind.Random
                                                           : (item != null && IsMovie(item)) || (item == null && IsMovie(path, false, TimeSpan.Zero)) ? LoudKind.Movie : LoudKind.Music;

    private double GainFor(LoudnessEntry e, out bool capped)
    {
        capped = false;
        // A missing loudness value, or one below -60 LUFS, means silence or near-silence, so the
        // gain is 0. Example with a -16 target: a track at -24 gets +8 dB before the limits below.
        if (e.I is not { } lufs || lufs < -60) return 0;                 // Silencio o prácticamente silencio: no hay nada que subir.
        var db = Ld.TargetLufs - lufs;
        db = Math.Min(db, Ld.MaxBoostDb);
        // A partial measurement is limited to +6 dB even when MaxBoostDb allows more.
        if (e.Partial) db = Math.Min(db, 6);                 // Medida a medias: se sube con cuidado.
        // The true-peak ceiling overrides the boost and marks the result as capped. Example:
        // ceiling -1 dBTP and peak -3 allow at most +2 dB, so a wanted +8 becomes +2.
        if (e.TP is { } tp && Ld.CeilingDbtp - tp < db) { db = Ld.CeilingDbtp - tp; capped = true; }
        // Cuts are floored at -20 dB. Example with a -23 target: a track at -2 LUFS would need -21
        // and gets -20.
        return Math.Max(db, -20);
    }
}
