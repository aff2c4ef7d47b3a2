/*
 * Runs commercial breaks for playback. A one-second DispatcherTimer compares the current minute
 * with each scheduled break's times. When one matches, it raises BreakDue with a break shaped by
 * that schedule's play mode. The handler then drives the break through BeginBreak, GetNextSpot and
 * AdvanceToNextSpot until IsBreakComplete, and finishes with EndBreak or CancelBreak, which return
 * the playback snapshot saved at the start. Each spot passed by AdvanceToNextSpot is written to
 * the transmission log. Breaks persist through an EF Core context that stays null if it can't be
 * opened, and ScheduledCommercial wraps each loaded break with schedule data and a live countdown
 * for the UI.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using ZenvaTec.Data;
using ZenvaTec.Models;

namespace ZenvaTec.Services
{
    /// <summary>
    /// Keeps one break's progress at a time, in state shared by the begin, advance and end methods,
    /// so those calls must come in order for a single break.
    /// </summary>
    public class CommercialService
    {
        /// <summary>
        /// Stays null when AppDbContext.Create throws in the constructor; the load, save and delete
        /// methods check it and log instead of throwing.
        /// </summary>
        private readonly AppDbContext? _efContext;
        private readonly TransmissionLogService _transmissionLog;
        private readonly LoggingService _logger;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
        /// CheckScheduledBreaks and the ObservableCollection it walks are touched on that thread.
        /// </summary>
        private DispatcherTimer _timer;

        // Estado guardado del reproductor antes del corte
        public PlaybackSnapshot? SavedSnapshot { get; private set; }
        public bool IsInCommercialBreak { get; private set; }
        public CommercialBreak? CurrentBreak { get; private set; }
        /// <summary>
        /// Index of the spot now playing; it may reach Spots.Count, which is how the break counts
        /// as complete.
        /// </summary>
        public int CurrentSpotIndex { get; private set; }
        // Pautas programadas
        public ObservableCollection<ScheduledCommercial> ScheduledBreaks { get; } = new();

        // Permiso de emisión
        public bool Allowed { get; set; } = true;

        // Marca de inicio del spot actual (para la bitácora)
        private DateTime _spotStartedAt;

        /// <summary>
        /// Only a signal: the service never starts the break itself, so the handler must call
        /// BeginBreak with the break it receives.
        /// </summary>
        public event EventHandler<CommercialBreak>? BreakDue;   // Hora de emitir
        public event EventHandler<CommercialBreak>? BreakStarting; // Pausa comenzó
        public event EventHandler<CommercialSpot>? SpotStarting;   // Spot comenzó
        public event EventHandler? BreakFinished;                  // Pauta terminó
        /// <summary>
        /// Raised after the log entry for the spot has been written.
        /// </summary>
        public event EventHandler<CommercialSpot>? SpotFinished;  // Spot terminó (para logging)

        public CommercialService(TransmissionLogService transmissionLog, LoggingService logger)
        {
            // A failed open is logged and swallowed, so manual breaks still work without
            // persistence.
            try { _efContext = AppDbContext.Create(); }
            catch (Exception ex) { logger.Error("No se pudo abrir la base de datos de pautas comerciales", ex); }
            _transmissionLog = transmissionLog;
            _logger = logger;

            // The timer is not started here; Start must be called, and it loads the schedule
            // first.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += CheckScheduledBreaks;
        }

        /// <summary>
        /// LoadScheduledBreaks clears and rebuilds the wrappers, so calling Start again reloads
        /// rather than duplicates, and LastTriggered and SequentialIndex start over.
        /// </summary>
        public void Start()
        {
            LoadScheduledBreaks();
            _timer.Start();
            _logger.Info("CommercialService iniciado");
        }

        public void Stop()
        {
            // Only halts the timer; a break already in progress keeps its state.
            _timer.Stop();
        }

        // Marca el inicio del spot en reproducción y emite el evento
        public void RaiseSpotStarting(CommercialSpot spot)
        {
            // AdvanceToNextSpot uses this as the log entry's start time, so callers should call
            // this when each spot actually begins playing.
            _spotStartedAt = DateTime.Now;
            SpotStarting?.Invoke(this, spot);
        }

        public void AddScheduledBreak(ScheduledCommercial sc)
        {
            // Changes the in-memory schedule only; nothing is saved, and the next
            // LoadScheduledBreaks clears it.
            ScheduledBreaks.Add(sc);
        }

        public void RemoveScheduledBreak(ScheduledCommercial sc)
        {
            ScheduledBreaks.Remove(sc);
        }

        // ============================================================
        // Iniciar una pauta comercial
        // ============================================================
        public void BeginBreak(CommercialBreak cb, PlaybackSnapshot snapshot)
        {
            // A second request is dropped, not queued, so the first break's saved snapshot and
            // return point are kept.
            if (IsInCommercialBreak)
            {
                _logger.Warn("Ya hay una pauta en curso, ignorando nueva solicitud");
                return;
            }

            // This snapshot is what EndBreak or CancelBreak hands back so the caller can resume
            // where it left off.
            SavedSnapshot = snapshot;
            CurrentBreak = cb;
            CurrentSpotIndex = 0;
            IsInCommercialBreak = true;

            _logger.Info($"=== CORTE INICIADO: {cb.Name} ({cb.Spots.Count} archivos) ===");
            _logger.Info($"Snapshot guardado: playlist={snapshot.PlaylistPath}, track={snapshot.TrackIndex}, pos={snapshot.PositionMs}ms");

            // Raised after the state is set, so a handler can call GetNextSpot right away and get
            // the first spot.
            BreakStarting?.Invoke(this, cb);
        }

        // ============================================================
        // Siguiente spot de la pauta
        // ============================================================
        public CommercialSpot? GetNextSpot()
        {
            if (!IsInCommercialBreak || CurrentBreak == null) return null;
            // Reading does not advance; with three spots and an index of 3 this returns null, and
            // the caller must call AdvanceToNextSpot after each spot ends.
            if (CurrentSpotIndex >= CurrentBreak.Spots.Count) return null;

            return CurrentBreak.Spots[CurrentSpotIndex];
        }

        /// <summary>
        /// Logs the spot at the current index and then moves past it; the failed flag goes into the
        /// entry's Finish, and past the end the index only increments.
        /// </summary>
        public void AdvanceToNextSpot(bool failed = false)
        {
            if (!IsInCommercialBreak || CurrentBreak == null) return;

            // Registrar en la bitácora de emisión el spot que acaba de emitirse
            var finished = CurrentSpotIndex < CurrentBreak.Spots.Count
                ? CurrentBreak.Spots[CurrentSpotIndex] : null;
            if (finished != null)
            {
                // Falls back to the finish time when RaiseSpotStarting was not called for this
                // spot.
                var entry = new TransmissionLogEntry
                {
                    Timestamp = _spotStartedAt == default ? DateTime.Now : _spotStartedAt,
                    Type = finished.LogType,
                    ItemName = finished.FileName,
                    FilePath = finished.FilePath,
                    PlaylistName = CurrentBreak.Name,
                    Client = finished.Client,
                    SpotCode = finished.SpotCode
                };
                entry.Finish(DateTime.Now, finished.Duration, failed);
                // Reset so the next spot never reuses this start time.
                _spotStartedAt = default;
                _transmissionLog.Log(entry);
                // Spots of type "Comercial" are logged with their code and client; other files in
                // the break get only their name.
                _logger.Info(finished.LogType == "Comercial"
                    ? $"Spot emitido: [{finished.SpotCode}] {finished.FileName} ({finished.Client})"
                    : $"Archivo del corte emitido: {finished.FileName}");
                SpotFinished?.Invoke(this, finished);
            }

            CurrentSpotIndex++;
        }

        // Agregar spots al corte EN CURSO, al final
        public void AppendSpots(IEnumerable<CommercialSpot> spots, string from)
        {
            // Outside a break the given spots are discarded without notice.
            if (!IsInCommercialBreak || CurrentBreak == null) return;
            // Materialised once so the same items are both appended and counted.
            var list = spots.ToList();
            CurrentBreak.Spots.AddRange(list);
            _logger.Info($"Corte en curso: se suman {list.Count} archivos de «{from}» al final");
            // Re-announces the current spot, or the last one if the index is past the end; with
            // three spots finished and two appended, Math.Min(3, 4) picks the first appended spot.
            // _spotStartedAt is not changed here.
            SpotStarting?.Invoke(this, CurrentBreak.Spots[Math.Min(CurrentSpotIndex, CurrentBreak.Spots.Count - 1)]);
        }

        public bool IsBreakComplete()
        {
            // Also true with no break running, so a caller's play loop stops.
            if (!IsInCommercialBreak || CurrentBreak == null) return true;
            return CurrentSpotIndex >= CurrentBreak.Spots.Count;
        }

        // ============================================================
        // Finalizar pauta y retornar al estado anterior
        // ============================================================
        public PlaybackSnapshot? EndBreak()
        {
            if (!IsInCommercialBreak)
            {
                _logger.Warn("No hay pauta en curso para finalizar");
                return null;
            }

            // Read before the state is cleared below.
            var snapshot = SavedSnapshot;
            _logger.Info($"=== CORTE FINALIZADO: {CurrentBreak?.Name} ===");
            _logger.Info($"Regresando a: playlist={snapshot?.PlaylistPath}, track={snapshot?.TrackIndex}, pos={snapshot?.PositionMs}ms");

            IsInCommercialBreak = false;
            CurrentBreak = null;
            CurrentSpotIndex = 0;
            SavedSnapshot = null;

            // Raised after the reset, so handlers already see IsInCommercialBreak as false.
            BreakFinished?.Invoke(this, EventArgs.Empty);
            return snapshot;
        }

        // Cancelar pauta sin registrar el cierre
        public PlaybackSnapshot? CancelBreak()
        {
            // Has no guard, so with no break running it still raises BreakFinished and returns
            // null, and the spot that was playing gets no log entry.
            var snapshot = SavedSnapshot;
            _logger.Warn($"Pauta CANCELADA: {CurrentBreak?.Name}");

            IsInCommercialBreak = false;
            CurrentBreak = null;
            CurrentSpotIndex = 0;
            SavedSnapshot = null;

            BreakFinished?.Invoke(this, EventArgs.Empty);
            return snapshot;
        }

        // ============================================================
        // Timer: revisar horarios programados
        // ============================================================
        private void CheckScheduledBreaks(object? sender, EventArgs e)
        {
            // When not allowed, countdowns freeze and nothing triggers.
            if (!Allowed) return;
            var now = DateTime.Now;
            // Seconds are dropped, so a time of 14:30 matches every tick from 14:30:00 to
            // 14:30:59.
            var nowTime = new TimeSpan(now.Hour, now.Minute, 0);

            // Cuenta regresiva visible de cada pauta programada
            foreach (var sc in ScheduledBreaks)
                sc.UpdateCountdown(now);

            // Countdowns keep refreshing during a break, but nothing triggers; a time whose minute
            // passes while a break runs is not fired afterwards.
            if (IsInCommercialBreak) return;

            // Iterates a copy so BreakDue handlers can change ScheduledBreaks without breaking the
            // loop. Several schedules may match in one tick, and each raises BreakDue.
            foreach (var sc in ScheduledBreaks.ToList())
            {
                if (!sc.IsEnabled) continue;
                if (sc.Break == null || !sc.Break.IsActive) continue;

                // Coincide en alguno de los TIEMPOS de la pauta (principal o adicionales)
                if (!sc.Break.Times().Contains(nowTime)) continue;

                // Día específico configurado en el scheduled
                if (sc.Days != null && sc.Days.Count > 0)
                {
                    // A null or empty Days list means every day.
                    if (!sc.Days.Contains(now.DayOfWeek)) continue;
                }

                // No repetir en el mismo minuto
                if (sc.LastTriggered != null)
                {
                    var elapsed = (now - sc.LastTriggered.Value).TotalSeconds;
                    // 65 seconds exceeds a minute, so one minute can't fire twice; with times at
                    // 14:30 and 14:31, a trigger at 14:30:00 blocks the 14:31:00 tick (60 s), and
                    // it fires around 14:31:05.
                    if (elapsed < 65) continue; // Mínimo 65 segundos entre triggers
                }

                // Set before preparing, so a break with no spots is also held back for the next 65
                // seconds.
                sc.LastTriggered = now;
                _logger.Info($"Pauta programada disparada: {sc.Break.Name} a las {sc.TriggerTime}");
                var breakToPlay = PrepareBreakForPlayMode(sc);
                // BreakDue is not raised for a break with no spots.
                if (breakToPlay != null) BreakDue?.Invoke(this, breakToPlay);
            }
        }

        // Aplicar el modo de reproducción del programado al disparar su pauta
        private CommercialBreak? PrepareBreakForPlayMode(ScheduledCommercial sc)
        {
            if (sc.Break == null || sc.Break.Spots.Count == 0) return null;
            switch (sc.PlayMode)
            {
                case CommercialPlayMode.All:
                    // Returns the loaded break object itself, not a one-spot copy.
                    return sc.Break;
                case CommercialPlayMode.Single:
                    return sc.Break.WithSpots(sc.Break.Name,
                        new List<CommercialSpot> { sc.Break.Spots[0] });
                case CommercialPlayMode.Sequential:
                    {
                        // SequentialIndex counts triggers, and the modulo keeps it in range even
                        // if spots were removed; with three spots and an index of 4, spot 1 plays
                        // as "Name (#2)" and the index becomes 5.
                        var idx = sc.SequentialIndex % sc.Break.Spots.Count;
                        sc.SequentialIndex++;
                        return sc.Break.WithSpots($"{sc.Break.Name} (#{idx + 1})",
                            new List<CommercialSpot> { sc.Break.Spots[idx] });
                    }
                case CommercialPlayMode.Random:
                    {
                        // Next(n) returns 0 to n-1, so the same spot may come up twice in a row.
                        var spot = sc.Break.Spots[Random.Shared.Next(sc.Break.Spots.Count)];
                        return sc.Break.WithSpots($"{sc.Break.Name} (al azar)",
                            new List<CommercialSpot> { spot });
                    }
                default:
                    // Any other mode plays the whole break.
                    return sc.Break;
            }
        }

        // ============================================================
        // Estado para mostrar en UI
        // ============================================================
        public string GetStatusText()
        {
            if (!IsInCommercialBreak || CurrentBreak == null)
                return "Sin pauta activa";

            int total = CurrentBreak.Spots.Count;
            // Clamped so that once the last of three spots has advanced, it shows "3/3" rather
            // than "4/3".
            int actual = Math.Min(CurrentSpotIndex + 1, total);
            return $"PAUTA: {CurrentBreak.Name} — Spot {actual}/{total}";
        }

        // ============================================================
        // Base de datos
        // ============================================================
        public async Task<long> SaveCommercialBreakAsync(CommercialBreak cb, TimeSpan triggerTime,
            List<DayOfWeek> days, CommercialPlayMode playMode)
        {
            // Returns 0 when there is no context or anything throws, so callers test for 0 instead
            // of catching.
            if (_efContext == null)
            {
                _logger.Error("No hay base de datos disponible: no se pudo guardar la pauta comercial");
                return 0;
            }
            try
            {
                // The schedule values are written onto cb first, so they travel with it on both
                // the insert and the update path.
                cb.TriggerTime = triggerTime;
                cb.Days = days;
                cb.PlayMode = playMode;

                if (cb.Id > 0)
                {
                    var existing = await _efContext.CommercialBreaks
                        .Include(x => x.Spots)
                        .FirstOrDefaultAsync(x => x.Id == cb.Id);
                    // Copies the listed fields onto the tracked row, rebuilds every spot as a new
                    // row with no Id (SortOrder from list position, carrying only FilePath,
                    // Duration, Client and SpotCode), deletes the old rows by SQL, and then
                    // inserts the rebuilt ones.
                    if (existing != null)
                    {
                        existing.Name = cb.Name;
                        existing.Client = cb.Client;
                        existing.StartDate = cb.StartDate;
                        existing.EndDate = cb.EndDate;
                        existing.TotalDuration = cb.TotalDuration;
                        existing.TriggerTime = cb.TriggerTime;
                        existing.Days = cb.Days;
                        existing.PlayMode = cb.PlayMode;
                        existing.IsEnabled = cb.IsEnabled;
                        existing.ExtraTimes = cb.ExtraTimes;
                        existing.AfterBreak = cb.AfterBreak;
                        existing.RewindSeconds = cb.RewindSeconds;

                        // Nuevos spots (sin Id) a insertar
                        var fresh = cb.Spots.Select((s, i) => new CommercialSpot
                        {
                            BreakId = existing.Id,
                            SortOrder = i,
                            FilePath = s.FilePath,
                            Duration = s.Duration,
                            Client = s.Client,
                            SpotCode = s.SpotCode
                        }).ToList();

                        // Evitar que EF intente guardar los viejos spots que ya no están en cb.Spots;
                        // después se borran por SQL inmediato (ExecuteDelete)
                        foreach (var entry in _efContext.ChangeTracker.Entries<CommercialSpot>()
                            .ToList())
                        {
                            // Detaches this break's tracked spots, spots already marked Deleted
                            // and the caller's own spot objects, so SaveChanges neither touches
                            // rows that ExecuteDelete removes nor inserts cb's objects next to the
                            // rebuilt ones.
                            if (entry.Entity.BreakId == existing.Id
                                || entry.State == EntityState.Deleted
                                || cb.Spots.Contains(entry.Entity))
                            {
                                entry.State = EntityState.Detached;
                            }
                        }

                        // Empties the navigation so the tracked row no longer references the old
                        // spots.
                        existing.Spots = new List<CommercialSpot>();
                        // ExecuteDeleteAsync runs at once as its own statement, bypassing the
                        // change tracker, before SaveChangesAsync.
                        await _efContext.CommercialSpots
                            .Where(x => x.BreakId == existing.Id)
                            .ExecuteDeleteAsync();
                        _efContext.CommercialSpots.AddRange(fresh);
                        await _efContext.SaveChangesAsync();
                    }
                }
                else
                {
                    // Adding cb also adds the spots reachable from it, and SaveChangesAsync fills
                    // cb.Id, which is what gets returned.
                    _efContext.CommercialBreaks.Add(cb);
                    await _efContext.SaveChangesAsync();
                }

                // On the update path this is the Id that was looked up.
                return cb.Id;
            }
            catch (Exception ex)
            {
                _logger.Error("Error guardando pauta comercial", ex);
                return 0;
            }
        }

        public async Task DeleteCommercialBreakAsync(long breakId)
        {
            if (_efContext == null)
            {
                _logger.Error("No hay base de datos disponible: no se pudo eliminar la pauta comercial");
                return;
            }
            try
            {
                // An Id that doesn't exist does nothing; errors are logged and not rethrown.
                var cb = await _efContext.CommercialBreaks.FindAsync(breakId);
                if (cb != null)
                {
                    _efContext.CommercialBreaks.Remove(cb);
                    await _efContext.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error eliminando pauta comercial {breakId}", ex);
            }
        }

        public void LoadScheduledBreaks()
        {
            // Cleared before the context check, so with no database the schedule ends up empty.
            ScheduledBreaks.Clear();
            if (_efContext == null)
            {
                _logger.Error("No hay base de datos disponible: no se cargaron pautas comerciales");
                return;
            }
            try
            {
                // Loads every break, enabled or not, with its spots and sorted by name; each tick
                // checks IsEnabled on the wrapper.
                var allBreaks = _efContext.CommercialBreaks
                    .Include(cb => cb.Spots)
                    .OrderBy(cb => cb.Name)
                    .ToList();

                foreach (var cb in allBreaks)
                {
                    // The wrapper shares the break's Days list by reference, while the other
                    // schedule values are copied.
                    ScheduledBreaks.Add(new ScheduledCommercial
                    {
                        Break = cb,
                        TriggerTime = cb.TriggerTime,
                        Days = cb.Days,
                        PlayMode = cb.PlayMode,
                        IsEnabled = cb.IsEnabled
                    });
                }
                _logger.Info($"Pautas comerciales cargadas: {ScheduledBreaks.Count}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error cargando pautas comerciales", ex);
            }
        }
    }

    /// <summary>
    /// Row model for the schedule table; only Countdown and CountdownColor raise PropertyChanged,
    /// so the other columns don't refresh on their own.
    /// </summary>
    public class ScheduledCommercial : INotifyPropertyChanged
    {
        public CommercialBreak? Break { get; set; }
        public TimeSpan TriggerTime { get; set; }
        public List<DayOfWeek>? Days { get; set; } // null = todos los días
        /// <summary>
        /// Read by the 65-second guard in CheckScheduledBreaks.
        /// </summary>
        public DateTime? LastTriggered { get; set; }
        public bool IsEnabled { get; set; } = true;
        public CommercialPlayMode PlayMode { get; set; } = CommercialPlayMode.All;
        /// <summary>
        /// Not persisted, so the rotation restarts from the first spot after a reload.
        /// </summary>
        public int SequentialIndex { get; set; } // Próximo spot a reproducir en modo secuencial

        // Columnas de la tabla
        public string TimeDisplay
        {
            get
            {
                var times = Break?.Times();
                // Lists every time, for example "08:00 · 12:30"; with no break or no times it
                // shows "Manual".
                return times == null || times.Count == 0
                    ? "Manual"
                    : string.Join(" · ", times.Select(t => t.ToString(@"hh\:mm")));
            }
        }
        public string BreakName => Break?.Name ?? "(sin nombre)";
        public string SpotsCount => $"{Break?.Spots.Count ?? 0}";
        /// <summary>
        /// A mode not listed here shows an empty string.
        /// </summary>
        public string PlayModeDisplay => PlayMode switch
        {
            CommercialPlayMode.All => "Todas",
            CommercialPlayMode.Single => "La primera",
            CommercialPlayMode.Sequential => "Rotando",
            CommercialPlayMode.Random => "Al azar",
            _ => ""
        };

        // Cuenta regresiva hasta la próxima emisión
        private string _countdown = "";
        public string Countdown
        {
            get => _countdown;
            // Raises the event only on a real change, so the once-per-second refresh doesn't flood
            // the UI with identical updates.
            set { if (_countdown != value) { _countdown = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Countdown))); } }
        }

        private string _countdownColor = "#888";
        public string CountdownColor // Color según urgencia
        {
            get => _countdownColor;
            set { if (_countdownColor != value) { _countdownColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountdownColor))); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CheckScheduledBreaks calls this on every tick while Allowed is true.
        /// </summary>
        public void UpdateCountdown(DateTime now)
        {
            var times = Break?.Times() ?? new List<TimeSpan>();
            if (times.Count == 0 || Break?.IsActive != true || !IsEnabled)
            {
                // The checks run in order: no times gives "Manual", then disabled gives "Pausada",
                // and an inactive break gives "Fuera de campaña".
                Countdown = times.Count == 0 ? "Manual" : (!IsEnabled ? "Pausada" : "Fuera de campaña");
                CountdownColor = "#888";
                return;
            }

            // Próxima emisión = el próximo de TODOS los tiempos de hoy; mañana, el primero
            var next = times
                .Select(t => now.Date + t)
                .Where(t => t > now)
                .DefaultIfEmpty(now.Date.AddDays(1) + times[0])
                .Min();
            // Takes the earliest of today's times still ahead, or else tomorrow at times[0]; at
            // 14:27:30 with 08:00 and 14:30 this is 14:30, a difference of 2:30.
            var diff = next - now;

            // Within one minute of the next time, or a minute early, it shows a red "¡AHORA!".
            if (diff.TotalMinutes <= 1)
            {
                Countdown = "¡AHORA!";
                CountdownColor = "#CC0000";
            }
            else if (diff.TotalMinutes <= 5)
            {
                // Minutes and seconds up to five minutes out, so the 2:30 example shows "2:30" in
                // orange.
                Countdown = $"{diff.Minutes}:{diff.Seconds:D2}";
                CountdownColor = "#FF6600";
            }
            else if (diff.TotalMinutes <= 30)
            {
                Countdown = $"{diff.Minutes} min";
                CountdownColor = "#D4A000";
            }
            else if (diff.TotalHours <= 1)
            {
                // Between 30 and 60 minutes the text matches the band above, but in grey.
                Countdown = $"{diff.Minutes} min";
                CountdownColor = "#888";
            }
            else
            {
                // Beyond an hour, whole hours plus padded minutes, so 2 hours 5 minutes shows "2h
                // 05m".
                Countdown = $"{(int)diff.TotalHours}h {diff.Minutes:D2}m";
                CountdownColor = "#AAA";
            }
        }
    }
}
