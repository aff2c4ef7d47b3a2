using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ZenvaTec.Dialogs;
using ZenvaTec.Engine;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    // Nivelación por archivo: ganancia que se aplica cuando una canción entra. Si el
    // archivo todavía no está medido suena tal cual y se pide rehacer el plan de medición.
    private float TrackGainFor(string path)
    {
        double db = 0;
        // This is recorded even when Ld.Enabled is off. OnLoudnessMeasured and RetargetCurrentGain
        // compare it with Playback.CurrentFile to know that the gain now applied belongs to that
        // file.
        _appliedGainPath = path;
        if (Ld.Enabled)
        {
            var item = _currentItem != null
                       && string.Equals(_currentItem.FilePath, path, StringComparison.OrdinalIgnoreCase)
                 ? _currentItem : null;
            // El spot manda sobre el tipo que tenga puesto: con el crossfade, un anuncio
            // aparece durante la canción y la corrección saldría hacia la canción.
            var kind = Commercial.IsInCommercialBreak ? LoudKind.Spot : KindOf(item, path);
            var entry = _loudCache.Get(path);
            var name = Path.GetFileName(path);
            if (entry?.NoNormalize == true)
            {
                Logger.Info($"Normalizar: «{name}» marcado «No normalizar»: suena tal cual");
            }
            else if (Excluded(kind))
            {
                Logger.Info($"Normalizar: «{name}» es {KindName(kind)}, sin normalizar (Ajustes → Audio)");
            }
            else
            {
                var fk = FileKey.Of(path);
                var e = fk == null ? null : _loudCache.GetValid(fk.Value);
                if (e != null)
                {
                    bool limited;
                    db = GainFor(e, out limited);
                    Logger.Info($"Normalizar: {LogDb(db)} dB ({LogDb(e.I.GetValueOrDefault())} LUFS{(e.Partial ? ", estimación" : "")}) «{name}»" +
                                (limited ? $"; tope por pico ({LogDb(e.TP.GetValueOrDefault())} dBTP, techo {LogDb(Ld.CeilingDbtp)})" : ""));
                    _loudCache.Touch(path);
                }
                else
                {
                    // The path has an entry marked measured, but GetValid returned nothing for
                    // this file's key. The entry is invalidated so that it counts as pending when
                    // the plan is rebuilt.
                    if (entry?.IsMeasured == true)
                        _loudCache.Invalidate(path);
                    Logger.Info($"Normalizar: «{name}» sin medir todavía; suena tal cual (0 dB)");
                    // The plan is queued at Background priority instead of being rebuilt inside
                    // the gain lookup. With no Application.Current, no plan is requested.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(PlanLoudness), DispatcherPriority.Background);
                }
            }
        }
        // Every exit path records the gain it returned: 0 when the feature is off, the file is
        // excluded or the file is unmeasured. Later corrections are measured against this value.
        _appliedGainDb = db;
        return Lin(db);
    }

    // Corrige el nivel cuando llega una medida que no estaba cuando se aplicó la ganancia.
    // Solo si la diferencia pasa de 1 dB, y suavizado en tres segundos en vez de a saltos.
    private void OnLoudnessMeasured(string path)
    {
        RefreshGainColumn();
        // The column is refreshed before these checks, so a measure for any file shows up in the
        // list even when it is not the one playing.
        if (!Ld.Enabled || _appliedGainPath == null || Playback.CurrentFile == null)
            return;
        // Solo cuenta la pista que suena en este momento.
        if (!string.Equals(path, Playback.CurrentFile, StringComparison.OrdinalIgnoreCase)
            || _appliedGainPath != Playback.CurrentFile)
            return;
        var target = TargetGainForCurrent();
        // For example, with 0 dB applied, a late target of -0.8 dB leaves the level alone, while
        // -1.5 dB ramps over 3000 ms.
        if (Math.Abs(target - _appliedGainDb) <= 1.0)
            return;
        Logger.Info($"Normalizar: medida tardía de «{Path.GetFileName(path)}»: {LogDb(_appliedGainDb)} → {LogDb(target)} dB en 3 s");
        _appliedGainDb = target;
        Playback.SetTrackGain(Lin(target), 3000);
    }

    // Ganancia que le toca sonar a lo que está en el aire ahora: la misma de cuando
    // entró, pero leyendo el caché otra vez (puede haberse medido después de haber
    // empezado o haber cambiado los ajustes).
    private double TargetGainForCurrent()
    {
        var path = Playback.CurrentFile;
        if (!Ld.Enabled || path == null || path.Contains("://"))
            return 0.0;
        var e = _loudCache.Get(path);
        var item = _currentItem != null && string.Equals(_currentItem.FilePath, path, StringComparison.OrdinalIgnoreCase)
             ? _currentItem : null;
        var kind = Commercial.IsInCommercialBreak ? LoudKind.Spot : KindOf(item, path);
        if (e == null || e.NoNormalize || Excluded(kind) || !e.IsMeasured)
            return 0.0;
        return GainFor(e, out _);
    }

    // La página de ajustes avisa con esto: el plan se rehace de cero y se repinta la columna.
    public void ApplyLoudnessSettings()
    {
        if (_loudScanner == null) return;
        // The scanner's switch and the retarget come before the replan, so PlanLoudness and
        // TargetGainForCurrent read the new Ld.Enabled.
        _loudScanner.Enabled = Ld.Enabled;
        OnPropertyChanged(nameof(LoudnessEnabled));
        RetargetCurrentGain(Ld.Enabled ? "ajustes cambiados" : "apagado");
        _loudPlan = Array.Empty<LoudnessScanner.Job>();
        PlanLoudness();
        // -1 never matches a cache version, so the next RefreshGainColumn repaints every row.
        _loudShownVersion = -1;
        RefreshGainColumn();
    }

    // Lo que suena se reapunta en el acto cuando cambia algo que lo cambiaría (el
    // interruptor global, el tipo de la pista, marcarla «No normalizar»): si no, el
    // cambio solo se notaría en la canción siguiente.
    private void RetargetCurrentGain(string why)
    {
        var path = Playback.CurrentFile;
        if (path == null || path.Contains("://") || _appliedGainPath != path) return;
        var target = TargetGainForCurrent();
        // The threshold is 0.05 dB, so any real change in settings, kind or the «No normalizar»
        // flag is followed. The 1 dB threshold applies only to late measures.
        if (Math.Abs(target - _appliedGainDb) < 0.05)
            return;
        // Turning the feature off fades back to 0 dB over 2 s; other changes take 3 s. The log
        // shows ms / 1000 as whole seconds.
        var ms = Ld.Enabled ? 3000 : 2000;
        Logger.Info($"Normalizar: {why}; «{Path.GetFileName(path)}» {LogDb(_appliedGainDb)} → {LogDb(target)} dB en {ms / 1000} s");
        _appliedGainDb = target;
        Playback.SetTrackGain(Lin(target), ms);
    }

    // El menú de la cola marca o desmarca «No normalizar» en todos los ítems elegidos.
    // El caché se pregunta por ruta.
    public void SetNoNormalize(IEnumerable<PlaylistItem> items, bool value)
    {
        // Streams and "://" paths are filtered out and never reach the cache.
        var local = items.Where(i => i.EntryKind == PlaylistEntryKind.File && !i.FilePath.Contains("://")).ToList();
        foreach (var i in local)
            _loudCache.SetNoNormalize(i.FilePath, value);
        if (local.Count == 0) return;
        Logger.Info($"Normalizar: {local.Count} archivo(s) {(value ? "marcados" : "desmarcados")} «No normalizar»");
        // The retarget runs after the cache is updated, because TargetGainForCurrent reads the
        // flag back from the cache.
        RetargetCurrentGain(value ? "marcado «No normalizar»" : "desmarcado «No normalizar»");
        _loudShownVersion = -1; // obliga a repintar la columna
        RefreshGainColumn();
    }

    // El menú del reproductor cambia el tipo de uno o varios ítems: «Auto», «Música» o
    // «Película o serie». Queda guardado por RUTA, así que vale para la misma canción en
    // todas las listas. No mide nada: solo reapunta la ganancia de lo que suena.
    public void SetContentKind(IEnumerable<PlaylistItem> items, ContentKind kind)
    {
        var local = items.Where(i => i.EntryKind == PlaylistEntryKind.File && !i.FilePath.Contains("://")).ToList();
        foreach (var i in local)
            _loudCache.SetContent(i.FilePath, kind);
        if (local.Count == 0) return;
        var name = kind == ContentKind.Movie ? "Película o serie" : kind == ContentKind.Music ? "Música" : "Auto";
        Logger.Info($"Tipo: {local.Count} archivo(s) marcados «{name}»");
        RetargetCurrentGain("tipo cambiado");
        _loudShownVersion = -1;
        RefreshGainColumn();
    }

    // Lo que la columna y el tooltip pintan: null si el archivo no tiene entrada en el caché.
    public LoudnessEntry LoudnessOf(PlaylistItem item) => _loudCache.Get(item.FilePath);

    public void ClearLoudnessCache()
    {
        // Se vacía lo medido entero y se vuelve a medir.
        var n = _loudCache.ClearMeasures();
        // Failures are reset along with the measures, and the plan is emptied so that SetPlan
        // receives the whole list again.
        _loudScanner.ResetFailures();
        Logger.Info($"Normalizar: caché vaciada ({n} medidas); se vuelve a medir");
        _loudPlan = Array.Empty<LoudnessScanner.Job>();
        PlanLoudness();
        RefreshGainColumn();
    }

    // Frase del estado de la medición.
    public string LoudnessStatus()
    {
        if (!Ld.Enabled)
            return "Apagado.";
        var plan = _loudScanner.Plan;
        var done = plan.Count(j => _loudCache.HasMeasure(j.Path));
        // With an empty plan this reads "Medidos 0 de 0".
        var text = $"Medidos {done} de {plan.Count}";
        if (_loudScanner.Current is string busy)
            text += " · midiendo «" + busy + "»";
        else if (_loudScanner.PausedReason is string r)
            text += " · en pausa (" + r + ")";
        return text;
    }

    // El plan de medición va en vivo: lo que toca ahora arriba del todo, y después lo que
    // sigue en el sentido en que sale la música. Lo que no alcance a medirse a tiempo
    // suena tal cual.
    private void PlanLoudness()
    {
        if (_loudScanner == null) return;
        if (!Ld.Enabled)
        {
            if (_loudPlan.Length > 0)
                _loudScanner.SetPlan(_loudPlan = Array.Empty<LoudnessScanner.Job>());
            return;
        }
        var jobs = new List<LoudnessScanner.Job>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string path, double? lead = null, LoudKind? kind = null)
        {
            // Paths are de-duplicated without regard to case, and the first occurrence wins with
            // its lead and kind. A spot that is already queued as a list file keeps the list's
            // kind.
            if (path != null && seen.Add(path)) jobs.Add(new LoudnessScanner.Job(path, lead ?? 0));
        }

        // Arriba de todo va lo que ya viene entrando: lo que la transición pone a sonar
        // encima de la canción actual.
        if (PredictNext() is { } next)
            Add(next.Path, next.Duration,
                ReferenceEquals(next.Profile, Xf.Spot) ? LoudKind.Spot : KindOf(null, next.Path));
        else if (!Commercial.IsInCommercialBreak && _currentItem != null)
        {
            // Sin transición en curso, lo siguiente según el modo va primero para que
            // esté medido cuando entre.
            var after = NextInMode(true);
            if (after != null && !ReferenceEquals(after, _currentItem))
                Add(after.FilePath);
        }

        // Luego lo que vaya saliendo de la lista: el actual, lo que viene y los de después.
        var items = PlaylistItems;
        if (_currentItem != null && !Commercial.IsInCommercialBreak) Add(_currentItem.FilePath);
        // If the current item is not in the list, IndexOf gives -1 and the window starts at row 0.
        // For example, with the current item at index 4 and PlanNextCount at 3, rows 5, 6 and 7
        // are added.
        int atIdx = _currentItem != null ? Math.Max(0, items.IndexOf(_currentItem) + 1) : 0;
        for (int idx = atIdx; idx < items.Count && idx < atIdx + PlanNextCount; idx++) Add(items[idx].FilePath);
        // Los anuncios del corte en curso van antes que las listas enteras.
        var brk = Commercial.CurrentBreak;
        if (brk != null) foreach (var s in brk.Spots) Add(s.FilePath, s.Duration, LoudKind.Spot);
        foreach (var i in items) Add(i.FilePath);
        foreach (var doc in Lists.Documents)
        {
            if (!ReferenceEquals(doc, Lists.OnAir))
                foreach (var i in doc.Items) Add(i.FilePath);
        }
        // Y los anuncios de los cortes programados que estén activos.
        foreach (var sc in Commercial.ScheduledBreaks)
            if (sc.IsEnabled && sc.Break is { } b)
                foreach (var s in b.Spots) Add(s.FilePath, s.Duration, LoudKind.Spot);

        // The plan is compared with the last one handed to the scanner, and only a changed list
        // reaches SetPlan. Emptying _loudPlan beforehand is what forces a resend of an identical
        // plan.
        if (jobs.SequenceEqual(_loudPlan)) return;
        _loudPlan = jobs.ToArray();
        _loudScanner.SetPlan(_loudPlan);
    }

    // La columna solo se repinta cuando cambia el caché o el número de filas.
    private void RefreshGainColumn()
    {
        // With the feature off the column is not repainted at all.
        if (_loudCache == null || !Ld.Enabled) return;
        var ver = _loudCache.Version;
        // Adding or removing rows doesn't change the cache version, so the row count is compared
        // as well.
        var rows = Lists.Documents.Sum(d => d.Items.Count);
        if (ver == _loudShownVersion && rows == _loudShownRows) return;
        _loudShownVersion = ver;
        _loudShownRows = rows;
        foreach (var doc in Lists.Documents)
            foreach (var item in doc.Items)
                ShowGain(item);
    }

    private void ShowGain(PlaylistItem item)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        switch (item.EntryKind)
        {
            case PlaylistEntryKind.File:
            case PlaylistEntryKind.Stream:
            case PlaylistEntryKind.RandomFile:
                break;
            default:
                item.SetGain("", null);
                return;
        }
        if (item.EntryKind == PlaylistEntryKind.Stream || item.FilePath.Contains("://"))
        {
            item.SetGain("—", "Dirección de internet: no se normaliza.");
            return;
        }
        // This only applies when the random-file path is an existing folder. Otherwise the path is
        // treated as an ordinary file.
        if (item.EntryKind == PlaylistEntryKind.RandomFile && Directory.Exists(item.FilePath))
        {
            item.SetGain("", "Se mide el archivo que salga.");
            return;
        }
        var e = _loudCache.Get(item.FilePath);
        var kind = KindOf(item, item.FilePath);
        // The checks run in the same order as TrackGainFor: «No normalizar» first, then the
        // excluded kind, then whether the file is measured. The column therefore matches what is
        // heard.
        if (e?.NoNormalize == true)
        {
            item.SetGain("—", "Marcado «No normalizar»: suena tal cual.");
            return;
        }
        if (Excluded(kind))
        {
            item.SetGain("—", $"{KindName(kind)}: sin normalizar (Ajustes → Audio).");
            return;
        }
        if (e == null || !e.IsMeasured)
        {
            item.SetGain("…", "Por medir. Mientras tanto suena tal cual.");
            return;
        }
        bool limited;
        var db = GainFor(e, out limited);
        // With the third section, a value that rounds to zero prints as "0.0" with no sign. For
        // example, 0.02 gives "0.0", 2.34 gives "+2.3" and -3.46 gives "-3.5". The invariant
        // culture keeps the dot on any Windows locale.
        var text = db.ToString("+0.0;-0.0;0.0", c);
        var tip = $"{e.I.GetValueOrDefault().ToString("0.0", c)} LUFS · pico {e.TP.GetValueOrDefault().ToString("0.0", c)} dBTP · LRA {e.LRA.GetValueOrDefault().ToString("0.0", c)} LU\n" +
                  $"Ganancia {text} dB hacia {Ld.TargetLufs} LUFS" +
                  (limited ? $" (limitada por el pico, techo {Ld.CeilingDbtp.ToString("0.0", c)} dBTP)" : "") +
                  (e.Partial ? "\nEstimación (6 tramos): falta la medida completa." : "");
        // Partial estimates show as "~+2.3" without the unit; full measures show as "+2.3 dB".
        item.SetGain(e.Partial ? "~" + text : text + " dB", tip);
    }

    // Reloj y refresco de la barra de progreso.
    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        CurrentTime = DateTime.Now.ToString("HH:mm:ss");
        CurrentDate = DateTime.Now.ToString("dddd, dd MMMM yyyy");
        SessionTick();
        CheckEventEnd();
        CheckProgramImage();

        // En directo y especial no hay pista que medir: su progreso lo llevan ellos.
        if (UpdateLiveProgress() || UpdateSpecialProgress())
        {
            NowEndsText = "";
            Playlist.AnchorTimes(null, default);
            return;
        }
        // Pause is included so that the bar and the anchored end time stay in place while paused.
        if (Playback.IsPlaying || Playback.GetState() == PlaybackState.Paused)
        {
            long time = Playback.GetTimeMs();
            long length = Playback.GetLengthMs();
            // A length of 0 or less is skipped, which avoids dividing by zero before the media
            // reports its length.
            if (length > 0)
            {
                var elapsed = TimeSpan.FromMilliseconds(time);
                var remaining = TimeSpan.FromMilliseconds(length - time);
                ElapsedTime = TimeFormatter.FormatDuration(elapsed);
                RemainingTime = "-" + TimeFormatter.FormatDuration(remaining);
                ProgressPercent = (double)time / length * 100.0;
                // Queda anclado el fin de la que suena.
                Playlist.AnchorTimes(_currentItem, DateTime.Now + remaining);
                NowEndsText = _currentItem == null ? "" : $" · Termina {Playlist.AnchorEnd:HH:mm:ss}";
            }
        }
        else
        {
            // Sin reproducción no dejamos nada anclado.
            NowEndsText = "";
            Playlist.AnchorTimes(null, default);
            if (_currentItem == null)
            {
                ElapsedTime = "00:00";
                RemainingTime = "-00:00";
                ProgressPercent = 0;
            }
        }
    }

    // Arranca un ítem; sin ítem, retoma la pausa o sigue por donde va la lista.
    public void Play(PlaylistItem? item = null, long startMs = 0)
    {
        // Un Play explícito del operador vence al temporizador de horario pendiente.
        _pendingScheduledEvent = null;
        bool explicitItem = item != null;
        if (item == null)
        {
            if (_currentItem != null && Playback.GetState() == PlaybackState.Paused)
            {
                Playback.Resume();
                return;
            }
            // Fuera de la lista arranca por el marcador de inicio o por la cabeza; si la
            // actual ya sonó, sigue lo que diga el modo.
            if (_currentItem == null || !PlaylistItems.Contains(_currentItem))
                item = ListStartItem() ?? PlaylistItems.FirstOrDefault();
            else if (_currentItem.Status != PlaylistItemStatus.Played)
                item = _currentItem;
            else
                item = NextInMode(false) ?? _currentItem;
        }
        if (item == null) return;
        // Lo que arranca de la lista retira el marcador de inicio.
        if (PlaylistItems.Contains(item))
            _listStart = null;
        if (!LeaveBreakForOperator(item, explicitItem)) return;
        // La bolsa del bloque no se reproduce: se la pide armar y se arranca la canción
        // que le toque o el siguiente ítem si sale vacía.
        if (item.IsBlock)
        {
            var pick = Playlist.ExpandBlock(item);
            // Picking from a block recurses into Play with the chosen song. An empty pick moves on
            // through PlayNext.
            if (pick != null) Play(pick, startMs);
            else PlayNext();
            return;
        }
        if (TryPlaySpecial(item))
            return;
        // The generation is bumped before anything else starts, so a FadeOutAndNext already under
        // way will not call PlayNext afterwards.
        _playGeneration++;
        _isPlayingFiller = false;
        _resumeAfterFiller = null;
        if (_currentItem != null && !ReferenceEquals(_currentItem, item)
            && _currentItem.Status == PlaylistItemStatus.Playing)
            _currentItem.Status = PlaylistItemStatus.Played;
        // CurrentItem and the Playing status are set before the file check, so HandleTrackFailure
        // and the relocation act on this item.
        CurrentItem = item;
        NoteStarted(item);
        item.Status = PlaylistItemStatus.Playing;
        UpdateNextStatus();
        if (!item.IsLiveInput && IsMissingLocalFile(item.FilePath))
        {
            // Si se puede ubicar la ruta nueva, se busca y se arranca por ella.
            if (CanSearchMoved(item)) { RelocateThenPlay(item, startMs); return; }
            HandleTrackFailure("archivo no encontrado (" + item.FilePath + ")", true);
            return;
        }
        if (item.IsLiveInput) { PlayLiveInput(item); return; }
        ReturnFromLiveInput();
        _lastLoggedItem = null; // cada reproducción propia se anota
        if (Playback.Play(item.FilePath, startMs))
        {
            PlaybackStatus = "REPRODUCIENDO";
            Vmix.SendNowPlayingAsync(item);
            TriggerTrackChangeCG(item);
        }
        else
        {
            HandleTrackFailure("el reproductor no pudo abrir el archivo", false);
        }
    }

    // Vista previa de un archivo suelto: el que estaba sonando de la lista pasa a
    // «En lista», para que solo haya una línea marcada como en reproducción.
    public void PreviewFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
        _pendingScheduledEvent = null;
        _playGeneration++;
        // The list item goes back to InQueue so that only the preview shows as playing.
        if (_currentItem != null && PlaylistItems.Contains(_currentItem)
            && _currentItem.Status == PlaylistItemStatus.Playing)
            _currentItem.Status = PlaylistItemStatus.InQueue;
        var m = Metadata.Read(filePath);
        var preview = new PlaylistItem
        {
            FilePath = m.FilePath, Title = m.Title, Artist = m.Artist, Album = m.Album,
            Genre = m.Genre, Year = m.Year, Duration = m.Duration, Type = m.Type, CoverArt = m.CoverArt,
            Status = PlaylistItemStatus.Playing
        };
        CurrentItem = preview;
        if (Playback.Play(filePath, 0))
        {
            PlaybackStatus = "REPRODUCIENDO";
            Logger.Info("Preview manual: " + Path.GetFileName(filePath));
        }
        else
        {
            preview.Status = PlaylistItemStatus.Error;
        }
    }

    // Play y pausa en un solo botón.
    public void TogglePlayPause()
    {
        var state = Playback.GetState();
        if (state == PlaybackState.Playing) Playback.Pause();
        else if (state == PlaybackState.Paused) Playback.Resume();
        else Play();
    }

    public void Stop()
    {
        _pendingScheduledEvent = null;
        _playGeneration++;
        StopLiveTimer();
        CancelPendingNowPlaying();
        Playback.Stop();
        FinishAiredTrack();
        _lastLoggedItem = null; // se cierra su línea del log: la próxima es otra canción
        // A stopped item goes back to InQueue, not Played, so it can start again.
        if (_currentItem != null && _currentItem.Status == PlaylistItemStatus.Playing)
            _currentItem.Status = PlaylistItemStatus.InQueue;
        PlaybackStatus = "DETENIDO";
        ElapsedTime = "00:00";
        RemainingTime = "-00:00";
        ProgressPercent = 0;
    }

    // Click en la barra de progreso: salta a ese punto de la pista.
    // Se replican los tiempos que manda el tick, para que el cambio se vea al instante sin esperar al timer.
    public void SeekToPercent(double percent)
    {
        // percent is a fraction from 0 to 1, clamped here. For example, with length 200000 and
        // percent 0.25, the seek goes to 50000 ms and ProgressPercent is 25.
        long length = Playback.GetLengthMs();
        if (length <= 0) return; // nada reproduciéndose: nada que buscar
        if (percent < 0) percent = 0;
        if (percent > 1) percent = 1;
        long posMs = (long)(length * percent);
        Playback.Seek(posMs);
        var elapsed = TimeSpan.FromMilliseconds(posMs);
        var remaining = TimeSpan.FromMilliseconds(Math.Max(0, length - posMs));
        ElapsedTime = TimeFormatter.FormatDuration(elapsed);
        RemainingTime = "-" + TimeFormatter.FormatDuration(remaining);
        ProgressPercent = percent * 100.0;
    }

    public void PlayNext(bool atTrackEnd = false)
    {
        // El botón manda sobre un «sonar a...» que siga pendiente: que no arranque tarde.
        _pendingScheduledEvent = null;
        // With nothing current, Play picks the start marker or the first row.
        if (_currentItem == null) { Play(); return; }
        var next = NextInMode(atTrackEnd);
        if (next != null) Play(next);
        else Stop();
    }

    public void PlayPrevious()
    {
        if (_currentItem == null) return;
        int idx = PlaylistItems.IndexOf(_currentItem);
        // Covers both the first row (0) and an item that is no longer in the list (-1).
        if (idx <= 0) return;
        Play(PlaylistItems[idx - 1]);
    }

    private void Playback_EndReached(object? sender, EventArgs e)
    {
        // Statuses and the next Play run on the UI dispatcher, not on the thread that raised the
        // event.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Durante una tanda o un relleno la canción de la lista no se da por sonada.
            if (_currentItem != null && !Commercial.IsInCommercialBreak && !_isPlayingFiller)
                _currentItem.Status = PlaylistItemStatus.Played;
            AdvanceAfterTrack();
        }));
    }

    // Modo de reproducción: se guarda en los ajustes y rehace la predicción de lo siguiente.
    public PlayMode PlayMode
    {
        get => _playMode;
        set
        {
            if (_playMode == value) return;
            _playMode = value;
            _autoMode = value != PlayMode.Manual;
            Settings.PlayMode = value.ToString();
            Settings.AutoMode = _autoMode;
            // The list loops in RepeatAll and Shuffle. Manual and Auto stop at the end.
            Settings.LoopPlaylist = value == PlayMode.RepeatAll || value == PlayMode.Shuffle;
            Storage.SaveSettings(Settings);
            _shuffleNext = null;
            if (value == PlayMode.Shuffle)
            {
                // A new shuffle round starts with the current item marked as played.
                _shuffleDone.Clear();
                if (_currentItem != null)
                    _shuffleDone.Add(_currentItem);
            }
            Logger.Info("Modo: " + PlayModes.Label(value));
            foreach (var name in new[] { "PlayMode", "AutoMode", "ManualMode", "ModeText", "PlayModeIcon", "PlayModeHint" })
                OnPropertyChanged(name);
            UpdateNextStatus();
        }
    }

    public string PlayModeIcon => PlayModes.Icon(_playMode);

    public string PlayModeHint => $"Modo: {PlayModes.Label(_playMode)}. {PlayModes.Hint(_playMode)} Clic para cambiar.";

    private void LoadPlayMode()
    {
        _playMode = PlayModes.Parse(Settings.PlayMode, Settings.AutoMode, Settings.LoopPlaylist);
        _autoMode = _playMode != PlayMode.Manual;
    }

    // Ciclo del botón de repetir: Repetir todas → Repetir pista → Auto → Repetir todas.
    public void CycleRepeat()
    {
        PlayMode next;
        switch (_playMode)
        {
            case PlayMode.RepeatAll:
                next = PlayMode.RepeatOne;
                break;
            case PlayMode.RepeatOne:
                next = PlayMode.Auto;
                break;
            // Auto, Manual and Shuffle all go to RepeatAll.
            default:
                next = PlayMode.RepeatAll;
                break;
        }
        PlayMode = next;
    }

    public void ToggleRepeatThis(PlaylistItem item)
    {
        item.RepeatThis = !item.RepeatThis;
        UpdateNextStatus();
    }

    public void ToggleSkip(PlaylistItem item)
    {
        item.IsSkipped = !item.IsSkipped;
        // A skipped item can no longer be the cued or the shuffled next item, so those choices are
        // cleared.
        if (item.IsSkipped && ReferenceEquals(item, _cueNext))
            _cueNext = null;
        if (ReferenceEquals(item, _shuffleNext))
            _shuffleNext = null;
        UpdateNextStatus();
    }

    // «Después de la actual»: el ítem elegido entra cuando acabe lo que suena.
    public bool CueNext(PlaylistItem item)
    {
        if (!PlaylistItems.Contains(item) || ReferenceEquals(item, _currentItem))
            return false;
        // Cueing an item also removes its skip mark; otherwise NextInMode would ignore it.
        item.IsSkipped = false;
        _cueNext = item;
        Logger.Info("Después de la actual: «" + item.DisplayTitle + "»");
        UpdateNextStatus();
        return true;
    }

    private void NoteStarted(PlaylistItem item)
    {
        if (ReferenceEquals(item, _cueNext))
            _cueNext = null;
        if (ReferenceEquals(item, _shuffleNext))
            _shuffleNext = null;
        // Only items from the list enter the shuffle round. Previews and other outside items never
        // do.
        if (PlaylistItems.Contains(item))
            _shuffleDone.Add(item);
    }

    private PlaylistItem? NextInMode(bool atTrackEnd)
    {
        if (_currentItem == null)
            return FirstPlayable();
        int idx = PlaylistItems.IndexOf(_currentItem);
        if (idx < 0)
        {
            var start = ListStartItem();
            if (start != null) return start;
            return null;
        }
        // An item cued with «Después de la actual» takes priority over repeat and shuffle, as long
        // as it is still in the list and not skipped.
        if (_cueNext != null && !ReferenceEquals(_cueNext, _currentItem)
            && PlaylistItems.Contains(_cueNext) && !_cueNext.IsSkipped)
            return _cueNext;
        // Repeat applies only when the track ends by itself. The Next button still moves on.
        if (atTrackEnd && (_playMode == PlayMode.RepeatOne || _currentItem.RepeatThis) && !_currentItem.IsSkipped)
            return _currentItem;
        if (_playMode == PlayMode.Shuffle)
            return ShufflePick();
        for (int i = idx + 1; i < PlaylistItems.Count; i++)
        {
            if (!PlaylistItems[i].IsSkipped)
                return PlaylistItems[i];
        }
        if (_playMode != PlayMode.RepeatAll)
            return null;
        // Wrapping happens only in RepeatAll; Shuffle returned earlier. The loop includes idx, so
        // in a list whose other rows are all skipped, the current row plays again.
        for (int i = 0; i <= idx; i++)
        {
            if (!PlaylistItems[i].IsSkipped)
                return PlaylistItems[i];
        }
        return null;
    }

    private PlaylistItem? FirstPlayable() => PlaylistItems.FirstOrDefault(i => !i.IsSkipped);

    // Barajar: elige al azar entre lo que no ha sonado en esta vuelta; al agotarse, empieza otra.
    private PlaylistItem? ShufflePick()
    {
        if (_shuffleNext != null && !ReferenceEquals(_shuffleNext, _currentItem)
            && PlaylistItems.Contains(_shuffleNext) && !_shuffleNext.IsSkipped)
            return _shuffleNext;
        var pool = PlaylistItems.Where(i => IsShuffleCandidate(i) && !_shuffleDone.Contains(i)).ToList();
        // When the round is used up, a new one starts with the current item already counted, so
        // the same song never plays twice in a row unless it is the only candidate.
        if (pool.Count == 0)
        {
            _shuffleDone.Clear();
            if (_currentItem != null)
                _shuffleDone.Add(_currentItem);
            pool = PlaylistItems.Where(IsShuffleCandidate).ToList();
        }
        if (pool.Count == 0)
        {
            var current = _currentItem;
            // If no candidate exists, the current item repeats, provided it is still playable from
            // the list. Otherwise playback ends.
            if (current == null || current.IsSkipped || !PlaylistItems.Contains(current))
                return null;
            return current;
        }
        // The pick is kept in _shuffleNext, so PlanLoudness's call through NextInMode(true) and
        // the later PlayNext get the same item. That keeps the item measured ahead of time the
        // same as the item that actually plays.
        _shuffleNext = pool[Random.Shared.Next(pool.Count)];
        return _shuffleNext;
    }

    // Baja el volumen en dos segundos y pasa a la siguiente; si mientras tanto arrancó
    // otra cosa, no salta.
    public async void FadeOutAndNext()
    {
        // A second call while a fade is running is ignored.
        if (_fadingToNext) return;
        // During a break, live input or when not playing, it skips at once with no fade.
        if (!Playback.IsPlaying || Commercial.IsInCommercialBreak || (_currentItem?.IsLiveInput ?? false))
        {
            PlayNext();
            return;
        }
        _fadingToNext = true;
        int generation = _playGeneration;
        try
        {
            await Playback.FadeOutAndStopAsync(2000, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _fadingToNext = false;
        }
        // _playGeneration is bumped by every Play of a list item, every preview and every Stop.
        // If the operator started or stopped something during the two-second fade, the
        // generations differ and the fade must not skip past it.
        if (generation == _playGeneration)
            PlayNext();
    }
}
