/*
 * Saves the playback session and restores it after a restart, and shows the delayed "now playing"
 * or "watching" caption. It also runs the special playlist entries (stop command, pause, time
 * announcement, random file from a folder, internet stream) and exposes the now-playing,
 * next-item, progress, volume, mode and master-gain values the UI binds to. Special entries share
 * the `_playGeneration` counter, which goes up each time one starts. Async steps capture it before
 * awaiting and drop their work if it changed, and watch timers stop for the same reason.
 * `_specialStartedAt` and `_specialLength` are read both to decide when a special ends and to fill
 * the elapsed and remaining display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Engine;

namespace ZenvaTec.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        #region Sesión
        /// <summary>
        /// Saves the list tabs first, then a `SessionState` with the current row's index and path,
        /// the position and whether playback should resume. Passing `operatorClosed` as true forces
        /// `WasPlaying` to false, so a deliberate close is never resumed. Any exception is logged
        /// and swallowed, so this never throws to its caller.
        /// </summary>
        private void SaveSession(bool logIt = true, bool operatorClosed = false)
        {
            try
            {
                SaveListsSession();
                var state = Playback.GetState();
                var session = new SessionState
                {
                    CurrentIndex = _currentItem != null ? PlaylistItems.IndexOf(_currentItem) : -1,
                    CurrentFilePath = _currentItem?.FilePath ?? string.Empty
                };

                // Si el programa está en un corte, la posición que vale es la de la pausa.
                var breakReturn = _breakReturn;
                // While a commercial break holds the program (break record not idle, no go-next
                // reason, same item), the player is on the break, so the program's own paused
                // position is saved instead. Otherwise the player's current time is used, or 0
                // when nothing is current.
                session.PositionMs = breakReturn != null && !breakReturn.Idle && breakReturn.GoNextReason == null
                                     && breakReturn.Item == _currentItem
                    ? breakReturn.PositionMs
                    : _currentItem != null ? Playback.GetTimeMs() : 0;

                // The session counts as playing when the player plays outside a break, or when a
                // break has paused the program. This way a shutdown in the middle of a break still
                // resumes the program.
                session.WasPlaying = !operatorClosed
                    && ((state == PlaybackState.Playing && !Commercial.IsInCommercialBreak)
                        || (_breakReturn != null && !_breakReturn.Idle && _breakReturn.GoNextReason == null));
                // `ResumeAfterRestart` compares this timestamp with `MaxResumeAge` to refuse stale
                // sessions.
                session.SavedAt = DateTime.Now;
                Storage.SaveSession(session);
                if (logIt)
                    Logger.Info("Sesión guardada");
            }
            catch (Exception ex)
            {
                Logger.Error("Error guardando sesión", ex);
            }
        }

        /// <summary>
        /// Volume is restored from `LastVolume` even when autoload is off; the `Volume` setter
        /// pushes it to the player. Then the list tabs are tried first and the legacy single
        /// playlist second; if neither loads, nothing is resumed.
        /// </summary>
        private void RestoreSession()
        {
            try
            {
                Volume = Settings.LastVolume;
                if (!Settings.AutoLoadLastPlaylist) return;
                if (!RestoreListsSession() && !RestoreLegacyPlaylist()) return;
                ResumeAfterRestart();
            }
            catch (Exception ex)
            {
                Logger.Error("Error restaurando sesión", ex);
            }
        }

        /// <summary>
        /// Returns false when the saved path is blank or the file no longer exists, which lets
        /// `RestoreSession` stop without resuming.
        /// </summary>
        private bool RestoreLegacyPlaylist()
        {
            if (string.IsNullOrWhiteSpace(Settings.LastPlaylistPath) || !File.Exists(Settings.LastPlaylistPath))
                return false;

            var doc = Lists.OnAir;
            // `Loading` is set for the duration of the load. The `finally` block clears it and
            // resets `IsDirty`, so a freshly loaded list is not shown as modified, even when the
            // load throws.
            doc.Loading = true;
            try
            {
                Playlist.LoadFromM3U(Settings.LastPlaylistPath);
                // A list that did not come from a file gets an empty path and is marked
                // `SessionDirty` instead.
                doc.Path = Settings.IsPlaylistFromFile ? Settings.LastPlaylistPath : "";
                if (!Settings.IsPlaylistFromFile)
                    doc.SessionDirty = true;
            }
            finally
            {
                doc.Loading = false;
                doc.IsDirty = false;
            }
            Logger.Info($"Sesión restaurada: {PlaylistItems.Count} ítems desde {Settings.LastPlaylistPath}");
            return true;
        }

        /// <summary>
        /// Resumes only when the saved index is still inside the playlist and the row there still
        /// has the saved path, compared case-insensitively. Example: saved index 3 with "a.mp3",
        /// but row 3 now holds "b.mp3", gives a warning and no change at all.
        /// </summary>
        private void ResumeAfterRestart()
        {
            var session = Storage.LoadSession();
            var index = session.CurrentIndex;
            if (index < 0 || index >= PlaylistItems.Count) return;

            var item = PlaylistItems[index];
            if (!string.Equals(item.FilePath, session.CurrentFilePath, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn("Recuperación: la pista guardada ya no coincide con la playlist; no se retoma");
                return;
            }

            // Rows before the saved one are marked Played, so the next-item logic continues from
            // the saved row.
            for (int i = 0; i < index; i++)
                PlaylistItems[i].Status = PlaylistItemStatus.Played;

            var age = DateTime.Now - session.SavedAt;
            // The row is only selected, not played, when resume is disabled, the session was not
            // playing, manual mode is on, or the session is older than `MaxResumeAge`.
            if (!Settings.ResumeAfterRestart || !session.WasPlaying || !_autoMode || age > MaxResumeAge)
            {
                CurrentItem = item;
                UpdateNextStatus();
                return;
            }

            Logger.Info($"Recuperación tras cierre inesperado: retomando «{item.DisplayTitle}» " +
                        $"en {TimeFormatter.FormatDuration(TimeSpan.FromMilliseconds(session.PositionMs))} (sesión de hace {age.TotalSeconds:0} s)");
            // `Play` is queued at `ApplicationIdle` priority, so it runs on the UI thread after
            // pending startup work, starting at the saved position in milliseconds.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => Play(item, session.PositionMs)),
                DispatcherPriority.ApplicationIdle);
        }
        #endregion

        #region Ahora suena
        /// <summary>
        /// Cancels any pending delayed caption first, so only the newest track's timer can fire.
        /// </summary>
        private void TriggerTrackChangeCG(PlaylistItem item)
        {
            CancelPendingNowPlaying();
            // A file or random-file entry that `IsMovie` reports as a movie uses the "watching"
            // settings, created with defaults on first use and stored back in `Settings`. Every
            // other entry uses the now-playing settings, and each kind has its own enable flag.
            var isWatching = (item.EntryKind == PlaylistEntryKind.File || item.EntryKind == PlaylistEntryKind.RandomFile)
                             && IsMovie(item);
            if (isWatching ? !Settings.ShowWatchingCaption : !Settings.ShowNowPlayingCaption) return;

            var cfg = isWatching
                ? (Settings.WatchingCaption ??= NowPlayingCaptionSettings.WatchingDefaults())
                : Settings.NowPlayingCaption;
            cfg.IsWatching = isWatching;

            // A delay of zero or less shows the caption immediately, with no timer.
            if (cfg.DelaySec <= 0)
            {
                ShowNowPlayingCaption(cfg, item);
                return;
            }

            Logger.Info($"{(isWatching ? "Estás viendo" : "Ahora suena")}: sale en {cfg.DelaySec:0.#} s («{item.DisplayTitle}»)");
            // One-shot timer: for example, `DelaySec` 2.5 gives a 2.5 s interval. On tick it stops
            // itself and clears the field only if the field still points to this timer. It then
            // shows the caption only if the item is still current, so a track that changed before
            // the delay shows nothing.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(cfg.DelaySec) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (_nowPlayingTimer == timer)
                    _nowPlayingTimer = null;
                if (_currentItem == item)
                    ShowNowPlayingCaption(cfg, item);
            };
            _nowPlayingTimer = timer;
            timer.Start();
        }

        private void CancelPendingNowPlaying()
        {
            // Logs the cancellation only when a timer was actually pending.
            if (_nowPlayingTimer == null) return;
            _nowPlayingTimer.Stop();
            _nowPlayingTimer = null;
            Logger.Info("Ahora suena: cancelado (la pista cambió antes de salir)");
        }

        public void ShowNowPlayingCaption(NowPlayingCaptionSettings cfg, PlaylistItem? item = null)
        {
            // With no item given and nothing current, placeholder title and artist strings are
            // used, so the caption can be previewed without playback.
            item ??= _currentItem;
            var title = item == null
                ? "Nombre de la canción"
                : string.IsNullOrEmpty(item.Title) ? item.FileName : item.Title;
            var artist = item?.Artist ?? "Artista";
            var album = item?.Album ?? "";
            var year = item != null && item.Year > 0 ? item.Year.ToString() : "";
            var genre = item?.Genre ?? "";

            // Any existing CG text with Id -99 is hidden and removed before the new caption is
            // added and shown with its backdrop path, width and offsets.
            var previous = Graphics.CGTexts.FirstOrDefault(c => c.Id == -99);
            if (previous != null)
            {
                Graphics.HideCG(previous);
                Graphics.CGTexts.Remove(previous);
            }

            var caption = cfg.ToCGText(cfg.Render(title, artist, album, year, genre));
            Graphics.CGTexts.Add(caption);
            Graphics.ShowCGWithBackdrop(caption, cfg.BackdropPath, cfg.BackdropWidthPercent, cfg.BackdropOffsetX, cfg.BackdropOffsetY);
        }
        #endregion

        #region Entradas especiales
        /// <summary>
        /// Returns false for ordinary entries so they are played the normal way. Returns true when
        /// this method has taken charge of the row.
        /// </summary>
        private bool TryPlaySpecial(PlaylistItem item)
        {
            if (!item.IsSpecial) return false;

            // Un comando de parada que ya actuó: Play sigue con la fila de abajo.
            if (item.EntryKind == PlaylistEntryKind.StopCommand && item == _currentItem
                && item.Status == PlaylistItemStatus.Played)
            {
                PlayNext(false);
                return true;
            }

            // Bumping the generation invalidates any async special still awaiting and any watch
            // timer from the previous entry. Filler state is cleared and the old special timer is
            // stopped. A previous row still marked Playing becomes Played.
            _playGeneration++;
            _isPlayingFiller = false;
            _resumeAfterFiller = null;
            _specialTimer?.Stop();
            if (_currentItem != null && _currentItem != item && _currentItem.Status == PlaylistItemStatus.Playing)
                _currentItem.Status = PlaylistItemStatus.Played;

            // The new row becomes current and Playing before `UpdateNextStatus`, which skips the
            // current row when it reassigns Next.
            CurrentItem = item;
            item.Status = PlaylistItemStatus.Playing;
            UpdateNextStatus();
            FinishAiredTrack();
            _lastLoggedItem = null;
            // The start time and a provisional length are seeded here; `WatchSpecial` later
            // overwrites the length, and the stream path also resets the start time.
            _specialStartedAt = DateTime.Now;
            _specialLength = item.Duration;

            // The async runners are started without awaiting; each one checks the generation
            // itself after its await. Kinds with no case here are only marked Playing.
            switch (item.EntryKind)
            {
                case PlaylistEntryKind.StopCommand:
                    RunStopCommand(item);
                    break;
                case PlaylistEntryKind.Pause:
                    RunPause(item);
                    break;
                case PlaylistEntryKind.TimeAnnounce:
                    RunTimeAnnouncementAsync(item);
                    break;
                case PlaylistEntryKind.RandomFile:
                    PlayRandomFromFolderAsync(item);
                    break;
                case PlaylistEntryKind.Stream:
                    PlayStreamAsync(item);
                    break;
            }
            return true;
        }

        private void SilenceAutomation()
        {
            // Leaves any live input and stops the player if it is playing, paused or buffering, so
            // a pause or time announcement goes out over silence.
            ReturnFromLiveInput();
            var state = Playback.GetState();
            if (state is PlaybackState.Playing or PlaybackState.Paused or PlaybackState.Buffering)
                Playback.Stop();
        }

        private void RunStopCommand(PlaylistItem item)
        {
            Logger.Info("Playlist: comando de parada, la automatización se detiene (con Play sigue la fila de abajo)");
            // Marked Played before stopping, so pressing Play on this row again takes the branch
            // above and moves to the next row.
            item.Status = PlaylistItemStatus.Played;
            Stop();
        }

        private void RunPause(PlaylistItem item)
        {
            SilenceAutomation();
            // A pause with no positive duration lasts one second: duration 0 gives "pausa de 1 s",
            // and 45 s gives 45 s.
            var length = item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.FromSeconds(1);
            Logger.Info($"Playlist: pausa de {length.TotalSeconds:0} s");
            WatchSpecial(item, "PAUSA", length);
        }

        private async Task RunTimeAnnouncementAsync(PlaylistItem item)
        {
            SilenceAutomation();
            // If another entry started while the time was being spoken, this one quits. On error,
            // only the first line of the message is passed to `HandleTrackFailure`.
            var generation = _playGeneration;
            var error = await SayTimeAsync();
            if (generation != _playGeneration) return;
            if (error != null)
            {
                HandleTrackFailure("locución de hora: " + error.Split('\n')[0], true);
                return;
            }

            // Termina cuando la voz se calla; como red, a los 30 s.
            var voice = _timeVoice;
            var safety = TimeSpan.FromSeconds(30);
            // The voice is copied to a local so the end check keeps using the voice started here.
            // The displayed length is its remaining time, or the default announcement length when
            // there is no voice. The end check alone decides when the entry finishes.
            WatchSpecial(item, "HORA", voice?.Remaining ?? SpecialEntries.TimeAnnouncementLength,
                () => voice == null || voice.Finished || DateTime.Now - _specialStartedAt > safety);
        }

        private async Task PlayRandomFromFolderAsync(PlaylistItem item)
        {
            ReturnFromLiveInput();
            var generation = _playGeneration;
            var folder = item.Folder;
            // The file picked last for this folder is passed along so it is not repeated; the
            // directory scan and metadata read run on the thread pool.
            _lastRandomPick.TryGetValue(folder, out var last);
            var pick = await Task.Run(() => PickRandom(folder, last));
            if (generation != _playGeneration) return;
            if (pick == null)
            {
                HandleTrackFailure("la carpeta no existe o no tiene audio ni video (" + folder + ")", true);
                return;
            }

            var (file, media) = pick.Value;
            _lastRandomPick[folder] = file;
            // The row is repointed at the picked file, its title, artist and metadata are
            // replaced, and the playlist times are recalculated because this row's metadata
            // changed.
            item.Relocate(file);
            item.Title = Path.GetFileNameWithoutExtension(file);
            item.Artist = string.Empty;
            item.ApplyMetadata(media);
            Playlist.RecalculateTimes();
            Logger.Info("Al azar de «" + folder + "»: " + Path.GetFileName(file));

            // No watch timer is started for a random file, and `UpdateSpecialProgress` also skips
            // this kind.
            if (Playback.Play(file, 0))
            {
                PlaybackStatus = "REPRODUCIENDO";
                Vmix.SendNowPlayingAsync(item);
                TriggerTrackChangeCG(item);
            }
            else
                HandleTrackFailure("el reproductor no pudo abrir el archivo", false);
        }

        // Elige un archivo de la carpeta (y subcarpetas) sin repetir el último, si hay otro.
        private (string, MediaItem)? PickRandom(string folder, string? last)
        {
            // Returns null when the folder is missing, unreadable, or has no supported media.
            // Example: files a.mp3 and b.mp3 with last = a.mp3 leave only b.mp3. A folder with one
            // file keeps it even if it was the last one played. Names are matched
            // case-insensitively.
            List<string> files;
            try
            {
                if (!Directory.Exists(folder)) return null;
                files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                    .Where(MediaTypeDetector.IsSupportedMedia)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Al azar: no se pudo leer «{folder}» ({ex.Message})");
                return null;
            }

            if (files.Count > 1 && last != null)
                files.RemoveAll(f => string.Equals(f, last, StringComparison.OrdinalIgnoreCase));
            if (files.Count == 0) return null;

            var chosen = files[Random.Shared.Next(files.Count)];
            return (chosen, Metadata.Read(chosen));
        }

        private async Task PlayStreamAsync(PlaylistItem item)
        {
            ReturnFromLiveInput();
            var generation = _playGeneration;
            // The original address is kept as the fallback: if resolving it fails, playback is
            // attempted on it directly.
            var url = item.FilePath;
            try
            {
                url = await StreamUrlResolver.ResolveAsync(item.FilePath, default);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Internet: no se pudo leer la lista de «{item.FilePath}» ({ex.Message}); se intenta directo");
            }
            // Drops the result when another entry started during the resolve.
            if (generation != _playGeneration) return;

            if (!Playback.Play(url, 0))
            {
                HandleTrackFailure("el reproductor no pudo abrir la dirección", false);
                return;
            }

            PlaybackStatus = "REPRODUCIENDO";
            Vmix.SendNowPlayingAsync(item);
            TriggerTrackChangeCG(item);

            // With `Until` set, the length comes from `PlannedLength`; otherwise the row's
            // duration is used. A zero length means no limit, because `WatchSpecial` only ends on
            // length when it is positive.
            var length = item.Until.HasValue ? PlannedLength(item) : item.Duration;
            Logger.Info(length > TimeSpan.Zero
                ? $"Internet al aire: {item.DisplayTitle} ({length.TotalMinutes:0} min)"
                : "Internet al aire: " + item.DisplayTitle + " (sin límite)");
            // The clock restarts after the stream has opened, so time spent resolving is not
            // counted.
            _specialStartedAt = DateTime.Now;
            // Status is null, so the "REPRODUCIENDO" status set above is left as it is.
            WatchSpecial(item, null, length);
        }

        // Vigila una entrada especial al aire y pasa a la siguiente cuando termina.
        // Sin condición propia, termina al cumplirse la duración (sin duración, no termina sola).
        private void WatchSpecial(PlaylistItem item, string? status, TimeSpan length, Func<bool>? finished = null)
        {
            // Replaces any earlier special timer and polls every 250 ms. A tick stops the timer
            // for good once the generation changes or the row is no longer Playing.
            _specialLength = length;
            var generation = _playGeneration;
            _specialTimer?.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _specialTimer = timer;
            timer.Tick += (_, _) =>
            {
                if (generation != _playGeneration || item.Status != PlaylistItemStatus.Playing)
                {
                    timer.Stop();
                    return;
                }
                // During a commercial break the check is skipped, but elapsed time still runs from
                // `_specialStartedAt`. Example: a 60 s pause hit by a 90 s break at 30 s ends on
                // the first tick after the break.
                if (Commercial.IsInCommercialBreak) return;
                if (status != null && PlaybackStatus != status)
                    PlaybackStatus = status;

                // When an end check is given, its answer alone decides. Otherwise the entry ends
                // once the elapsed time reaches a positive length, for example 45 s.
                var done = finished?.Invoke()
                           ?? (length > TimeSpan.Zero && DateTime.Now - _specialStartedAt >= length);
                if (!done) return;

                timer.Stop();
                // The row is marked Played before advancing, so the next-item choice does not
                // treat it as still on air.
                item.Status = PlaylistItemStatus.Played;
                AdvanceAfterTrack();
            };
            timer.Start();
        }

        /// <summary>
        /// Fills the time display for a special that is on air (random files excluded) and returns
        /// true; returns false without touching it otherwise. Example: length 60 s with 15 s
        /// elapsed gives a remaining time of 45 s and 25%. An over-run is clamped to 0 remaining
        /// and 100%, and a zero length shows "--:--" and 0%.
        /// </summary>
        private bool UpdateSpecialProgress()
        {
            var item = _currentItem;
            if (item == null || !item.IsSpecial || item.Status != PlaylistItemStatus.Playing
                || item.EntryKind == PlaylistEntryKind.RandomFile)
                return false;

            var elapsed = DateTime.Now - _specialStartedAt;
            ElapsedTime = TimeFormatter.FormatDuration(elapsed);
            if (_specialLength <= TimeSpan.Zero)
            {
                RemainingTime = "--:--";
                ProgressPercent = 0;
                return true;
            }

            var left = _specialLength - elapsed;
            RemainingTime = "-" + TimeFormatter.FormatDuration(left < TimeSpan.Zero ? TimeSpan.Zero : left);
            ProgressPercent = Math.Min(100, elapsed.TotalMilliseconds / _specialLength.TotalMilliseconds * 100);
            return true;
        }
        #endregion

        #region Propiedades Reactivas
        public string CurrentTime
        {
            get => _currentTime;
            set => SetProperty(ref _currentTime, value);
        }

        public string CurrentDate
        {
            get => _currentDate;
            set => SetProperty(ref _currentDate, value);
        }

        public PlaylistItem? CurrentItem
        {
            get => _currentItem;
            set
            {
                // The derived Now*, preview and Next* properties are notified only when the
                // reference actually changes, because their getters compute from `_currentItem`.
                if (SetProperty(ref _currentItem, value))
                {
                    OnPropertyChanged(nameof(NowTitle));
                    OnPropertyChanged(nameof(NowArtist));
                    OnPropertyChanged(nameof(NowAlbum));
                    OnPropertyChanged(nameof(NowDuration));
                    OnPropertyChanged(nameof(NowIsVideo));
                    OnPropertyChanged(nameof(ShowCoverArt));
                    OnPropertyChanged(nameof(NowIsAudio));
                    OnPropertyChanged(nameof(NowCoverImage));
                    OnPropertyChanged(nameof(NowFileName));
                    OnPropertyChanged(nameof(PreviewModeText));
                    OnPropertyChanged(nameof(PreviewHintText));
                    OnPropertyChanged(nameof(NextTitle));
                    OnPropertyChanged(nameof(NextArtist));
                }
            }
        }

        public string NowTitle => _currentItem?.DisplayTitle ?? "— Sin reproducción —";
        public string NowArtist => _currentItem?.Artist ?? string.Empty;
        public string NowAlbum => _currentItem?.Album ?? string.Empty;
        public string NowDuration => _currentItem == null ? "00:00" : TimeFormatter.FormatDuration(_currentItem.Duration);
        public bool NowIsVideo => _currentItem?.Type == MediaType.Video;
        /// <summary>
        /// Cover art shows only when the current item is not video, the program video output is
        /// automation, and the program has no image of its own.
        /// </summary>
        public bool ShowCoverArt => !NowIsVideo
            && Engine.Video.Program == Playback.Automation
            && !_programHasImage;
        public bool NowIsAudio => _currentItem?.Type == MediaType.Audio;
        public string NowFileName => _currentItem?.FileName ?? "Sin archivo cargado";
        public string PreviewModeText
        {
            get
            {
                if (_currentItem == null) return "—";
                return NowIsVideo ? "VIDEO" : "AUDIO";
            }
        }

        public string PreviewHintText
        {
            get
            {
                if (_currentItem == null) return "Selecciona un medio para audicionar o reproducir.";
                return NowFileName;
            }
        }
        public System.Windows.Media.ImageSource? NowCoverImage
        {
            get
            {
                // The image is decoded anew on each read. `OnLoad` copies the pixels during
                // `EndInit`, so the stream is no longer needed, and `Freeze` makes the image
                // usable from other threads. Empty or undecodable bytes give no cover.
                if (_currentItem?.CoverArt == null || _currentItem.CoverArt.Length == 0) return null;
                try
                {
                    var imageStream = new System.IO.MemoryStream(_currentItem.CoverArt);
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = imageStream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
                catch
                {
                    return null;
                }
            }
        }

        // Siguiente que se tocaría en el modo actual.
        public string NextTitle => GetNextItem()?.DisplayTitle ?? "—";
        public string NextArtist => GetNextItem()?.Artist ?? string.Empty;

        /// <summary>
        /// Asks for the row that would follow at the end of the current track in the current play
        /// mode.
        /// </summary>
        private PlaylistItem? GetNextItem() => NextInMode(atTrackEnd: true);

        /// <summary>
        /// Recalcula qué fila de la playlist está a punto de salir al aire.
        /// </summary>
        public void UpdateNextStatus()
        {
            // The live input for the upcoming row is prepared first. In the loop, the chosen row
            // becomes Next if it was Played, InQueue or already Next. The current row is left
            // alone, and any other row still marked Next drops back to InQueue.
            var next = GetNextItem();
            PrepareNextLiveInput(next);

            foreach (var it in PlaylistItems)
            {
                var isNext = it == next || (it.Status == PlaylistItemStatus.Next && it == next);
                if (isNext && (it.Status == PlaylistItemStatus.Played ||
                               it.Status == PlaylistItemStatus.InQueue ||
                               it.Status == PlaylistItemStatus.Next))
                    it.Status = PlaylistItemStatus.Next;
                else if (it == _currentItem)
                    continue;
                else if (it.Status == PlaylistItemStatus.Next)
                    it.Status = PlaylistItemStatus.InQueue;
            }

            OnPropertyChanged(nameof(NextTitle));
            OnPropertyChanged(nameof(NextArtist));
        }

        public string ElapsedTime
        {
            get => _elapsedTime;
            set => SetProperty(ref _elapsedTime, value);
        }

        public string RemainingTime
        {
            get => _remainingTime;
            set => SetProperty(ref _remainingTime, value);
        }

        public string NowEndsText
        {
            get => _nowEndsText;
            private set => SetProperty(ref _nowEndsText, value);
        }

        public double ProgressPercent
        {
            get => _progressPercent;
            set => SetProperty(ref _progressPercent, value);
        }

        public int Volume
        {
            get => _volume;
            set
            {
                // Only a real change reaches the player and is stored as `DefaultVolume`.
                if (SetProperty(ref _volume, value))
                {
                    Playback.SetVolume(value);
                    Settings.DefaultVolume = value;
                }
            }
        }

        public bool AutoMode
        {
            get => _autoMode;
            // Turning auto on from Manual picks Auto and keeps any other auto mode; turning it off
            // sets Manual.
            set => PlayMode = value ? (_playMode == PlayMode.Manual ? PlayMode.Auto : _playMode) : PlayMode.Manual;
        }

        public bool ManualMode
        {
            get => !_autoMode;
            // Setting manual mode is the inverse of setting auto mode, so it goes through the same
            // `PlayMode` mapping.
            set => AutoMode = !value;
        }

        public string ModeText => PlayModes.Label(_playMode).ToUpperInvariant();

        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }

        public string PlaybackStatus
        {
            get => _playbackStatus;
            set
            {
                SetProperty(ref _playbackStatus, value);
                // `IsPlaying` follows the exact status text "REPRODUCIENDO"; any other status
                // clears it.
                IsPlaying = value == "REPRODUCIENDO";
                OnPropertyChanged(nameof(PlaybackStatus));
            }
        }

        public string EngineStatus
        {
            get => _engineStatus;
            set => SetProperty(ref _engineStatus, value);
        }

        #region Pestañas de listas

        public string CurrentPlaylistPath
        {
            // The setter maps both display placeholders back to an empty path, so a binding round
            // trip never stores a placeholder as a file path.
            get => Lists.OnAir.HasFile ? Lists.OnAir.Path : "(sin guardar)";
            set
            {
                Lists.OnAir.Path = value == "(sin guardar)" || value == "(sesión restaurada)"
                    ? ""
                    : value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PlaylistTitle));
                OnPropertyChanged(nameof(PlaylistDisplayTitle));
            }
        }

        /// <summary>Nombre de la playlist en pantalla.</summary>
        public string PlaylistTitle => Lists.OnAir.Name;

        /// <summary>Título de la ventana: nombre archivo + state.</summary>
        public string PlaylistDisplayTitle => Lists.OnAir.Header;

        public bool IsPlaylistDirty
        {
            get => Lists.OnAir.IsDirty;
            set
            {
                // Skips the notifications when the flag is unchanged.
                if (Lists.OnAir.IsDirty == value) return;
                Lists.OnAir.IsDirty = value;
                OnPropertyChanged(nameof(IsPlaylistDirty));
                OnPropertyChanged(nameof(PlaylistDisplayTitle));
            }
        }
        #endregion

        #region Búsqueda en playlist
        public string PlaylistSearch
        {
            get => _playlistSearch;
            set
            {
                // The filter runs only when the search text actually changes.
                if (SetProperty(ref _playlistSearch, value))
                    ApplyPlaylistFilter();
            }
        }

        private void ApplyPlaylistFilter()
        {
        }
        #endregion

        public int ItemCount => PlaylistItems.Count;

        public string TotalDurationText
        {
            get
            {
                return TimeFormatter.FormatDuration(Playlist.GetTotalDuration());
            }
        }

        private void VuTimer_Tick(object? sender, EventArgs e)
        {
            // Reads and clears the master levels from the engine, then assigns `Vu` only when the
            // reading differs, to avoid needless change notifications.
            var next = _masterMeter.Update(Engine.Audio.TakeMasterLevels());
            if (next != _vu) Vu = next;
            InputMetersTick?.Invoke();   // los vúmetros de la mezcla, a la misma cadencia
        }

        /// <summary>Se dispara del timer del VU, en el hilo de UI.</summary>
        public event Action? InputMetersTick;

        /// <summary>Nivel maestro en dB, de -60 a +10 en pasos de 0,5.</summary>
        public double MasterGainDb
        {
            get => Settings.MasterGainDb;
            set
            {
                // Rounds to the nearest half decibel, then clamps to the tile limits. Example:
                // 3.26 becomes 6.52, then 7, then 3.5. Because `Math.Round` rounds halves to even,
                // 3.25 gives 6.5, then 6, then 3.0. An unchanged result returns early.
                value = Math.Clamp(Math.Round(value * 2) / 2, InputTileViewModel.MinGainDb, InputTileViewModel.MaxGainDb);
                if (Settings.MasterGainDb == value) return;
                Settings.MasterGainDb = value;
                ApplyMasterGain();
                ScheduleSettingsSave();   // un arrastre del fader no guarda los ajustes en cada paso
                OnPropertyChanged(nameof(MasterGainDb));
                OnPropertyChanged(nameof(MasterGainText));
            }
        }

        public string MasterGainText => InputTileViewModel.FormatDb(MasterGainDb);

        public bool MasterMuted
        {
            get => Engine.Audio.MasterMuted;
            set
            {
                Engine.Audio.MasterMuted = value;
                OnPropertyChanged();
            }
        }

        // Arrastrar el fader dispara TODO el tiempo: la ganancia va al motor en el momento,
        // el guardado de los ajustes se aplaza hasta que pasa un segundo sin cambios.
        private void ScheduleSettingsSave()
        {
            // The timer is created lazily. Each call restarts it, so `SaveSettings` runs once, one
            // second after the last change. Example: fader moves every 50 ms for 2 s produce a
            // single save.
            if (_settingsSave == null)
            {
                _settingsSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _settingsSave.Tick += (_, _) => { _settingsSave.Stop(); SaveSettings(); };
            }
            _settingsSave.Stop();
            _settingsSave.Start();
        }

        /// <summary>
        /// Converts decibels to a linear amplitude as 10^(dB/20): 0 dB gives 1, -6 dB about 0.501,
        /// and +10 dB about 3.162. At or below the minimum, the gain is 0, which is silence.
        /// </summary>
        private void ApplyMasterGain()
            => Engine.Audio.MasterGain = MasterGainDb <= InputTileViewModel.MinGainDb
                ? 0f : (float)Math.Pow(10, MasterGainDb / 20.0);

        public MeterReading Vu
        {
            get => _vu;
            private set => SetProperty(ref _vu, value);
        }
        #endregion

        private void ResumeStreamingAfterRestart()
        {
            // Los flujos solo se retoman si así lo piden los ajustes; los de arranque
            // automático arrancan siempre.
            if (Settings.ResumeAfterRestart)
                Streaming.ResumeAfterRestart();
            // Auto-start profiles start regardless of the resume setting; the backup recording
            // settings are applied afterwards.
            Streaming.StartAutoStartProfiles();
            ApplyWitness();
        }

        /// <summary>Aplica los ajustes de la grabación de respaldo (testigo).</summary>
        public void ApplyWitness()
        {
            // Without the recording entitlement, an enabled backup recorder is stopped and the
            // settings are not applied.
            if (Settings.WitnessEnabled && !Entitlements.WitnessRecording)
                { Witness.Stop(); Logger.Info("Grabación testigo: es de ZenvaTec Pro (en Free no graba)"); return; }
            // An unusable folder prompts only once per run, because the flag is set before the
            // dialog. A chosen folder is saved to settings, and the settings are applied whether
            // or not one was chosen.
            if (Settings.WitnessEnabled && !FolderGuard.Usable(WitnessRecorder.FolderOf(Settings))
                && !_witnessFolderAsked)
            {
                _witnessFolderAsked = true;
                var chosen = FolderGuard.Ask(Application.Current?.MainWindow,
                    WitnessRecorder.FolderOf(Settings), "la grabación de respaldo");
                if (chosen != null)
                {
                    Settings.WitnessFolder = chosen;
                    SaveSettings();
                    Logger.Info("Carpeta del testigo cambiada a " + chosen);
                }
                else
                    Logger.Warn("Grabación testigo: la carpeta no sirve y no se eligió otra; " +
                                "no se graba hasta elegirla en Preferencias → Salidas");
            }
            Witness.Apply(Settings);
        }

        /// <summary>
        /// Returns the text reported by the streaming service after toggling every stream.
        /// </summary>
        public string ToggleStreaming() => Streaming.ToggleAll();
    }
}
