/*
 * Runs the unattended side of playout: it probes the program video for a visible image and tries
 * to find local files that have moved. It also handles failed starts with skips, emergency filler
 * and timed retries, writes aired tracks to the transmission log, and runs scheduled events and
 * their breaks. Control enters from engine callbacks (track started, silence, event triggered) and
 * from the play path when a file is missing. After every await or timer, the code rechecks
 * _playGeneration, _currentItem, _autoMode or the break state, so a continuation that has gone
 * stale does nothing. Failures build up in _consecutiveFailures until a track starts or a retry
 * begins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using Microsoft.Win32;
using ZenvaTec.Engine;

namespace ZenvaTec.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Probes only on every second call, then raises a ShowCoverArt change only when the
        /// outcome differs from the stored _programHasImage.
        /// </summary>
        private void CheckProgramImage()
        {
            // The counter is raised before the test, so the call that takes it from 0 to 1 returns
            // and the call that takes it from 1 to 2 probes.
            if (++_programProbeTick % 2 != 0) return;

            bool show = false;
            // The probe applies only while the current item is not video and the program bus is
            // fed by automation playback; otherwise any probe buffer is released.
            if (!NowIsVideo && Engine.Video.Program == Playback.Automation)
            {
                IFrameSource src = Engine.Video.ProgramOutput;
                VideoFormat format = src.Format;
                // The buffer is reused while the output size stays the same and rebuilt when it
                // changes, for example from 1280x720 to 1920x1080.
                if (_programProbe == null || _programProbe.Width != format.Width ||
                    _programProbe.Height != format.Height)
                {
                    _programProbe?.Dispose();
                    _programProbe = new FrameBuffer(format);
                }
                // An image counts as shown only if the copy succeeded and at least one sampled
                // pixel is brighter than black.
                show = src.TryCopyFrame(_programProbe) && AnyLight(_programProbe);
            }
            else if (_programProbe != null)
            {
                // Dropping the buffer here means the next time the probe applies, it allocates a
                // fresh buffer at the current format.
                _programProbe.Dispose();
                _programProbe = null;
            }

            // Property-change events fire only on a flip, not on every probe.
            if (show == _programHasImage) return;
            _programHasImage = show;
            OnPropertyChanged(nameof(ShowCoverArt));
        }

        /// <summary>
        /// Samples a 64 by 36 grid at the centre of each cell instead of every pixel, treating each
        /// pixel as 4 bytes and testing the first three against BlackLevel; the fourth byte is
        /// never tested. Returns on the first bright sample.
        /// </summary>
        private static bool AnyLight(FrameBuffer frame)
        {
            Span<byte> pixels = frame.AsSpan();
            for (int gy = 0; gy < 36; gy++)
            {
                // Row of cell gy is (2gy+1)/72 of the height, with integer division done after the
                // multiply: at height 1080, gy 0 gives row 15 and gy 35 gives row 1065.
                int rowOffset = (gy * 2 + 1) * frame.Height / 72 * frame.Stride;
                for (int gx = 0; gx < 64; gx++)
                {
                    // Column works the same over 128 halves: at width 1920, gx 0 gives x 15 and gx
                    // 63 gives x 1905, times 4 bytes per pixel.
                    int px = rowOffset + (gx * 2 + 1) * frame.Width / 128 * 4;
                    if (pixels[px] > BlackLevel || pixels[px + 1] > BlackLevel || pixels[px + 2] > BlackLevel)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Short status message shown on the screen while the operator works
        /// and a file turns out to be gone. Plain text, cleared by a timer.
        /// </summary>
        public string OperatorNotice
        {
            get => _operatorNotice;
            // Set only through ShowOperatorNotice, which also arms the timer that clears it.
            private set => SetProperty(ref _operatorNotice, value);
        }

        /// <summary>
        /// True when the item is a missing LOCAL file worth searching for.
        /// </summary>
        private static bool CanSearchMoved(PlaylistItem item)
        {
            // Entries that are not files, blank paths and anything containing "://" are excluded,
            // so web addresses are never searched on disk.
            return item.EntryKind == PlaylistEntryKind.File &&
                   !string.IsNullOrWhiteSpace(item.FilePath) &&
                   !item.FilePath.Contains("://");
        }

        /// <summary>
        /// Searches for a moved file on a background task, applies the new path if one is found,
        /// and then plays the item only if it is still the one playback is waiting on. The item
        /// shows as Next while the search runs. Inputs for the search are gathered on the calling
        /// thread before the task starts.
        /// </summary>
        private async void RelocateThenPlay(PlaylistItem item, long startMs)
        {
            // Captured so that, after the await, the method can tell whether another play request
            // has started meanwhile.
            int generation = _playGeneration;
            string missing = item.FilePath;
            item.Status = PlaylistItemStatus.Next;
            // ToList takes a copy, so the background search does not see LearnMovedFolder editing
            // the settings list while it runs.
            var learned = Settings.MovedFolders.ToList();
            var known = KnownFolders(missing);

            // Only one search runs at a time; starting a new one cancels the previous one.
            _relocateCts?.Cancel();
            // The token cancels itself after RelocateTimeLimit.
            var cts = new CancellationTokenSource(RelocateTimeLimit);
            _relocateCts = cts;
            MovedFileFinder.Found found = null;
            try
            {
                // WaitAsync allows 500 ms beyond the token's limit, so a search that does not stop
                // on the token still ends here with a TimeoutException. Every failure leaves found
                // as null.
                found = await Task.Run(() =>
                    MovedFileFinder.Find(missing, learned, known, cts.Token), cts.Token).WaitAsync(RelocateTimeLimit + TimeSpan.FromMilliseconds(500));
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                Logger.Error("Búsqueda de archivo movido", ex);
            }
            finally
            {
                // A newer search may already have replaced the field, so it is cleared only if it
                // still holds this search's source.
                if (ReferenceEquals(_relocateCts, cts))
                {
                    _relocateCts = null;
                }
            }

            // The relocation is applied even if playback has moved on, so the row is fixed for
            // later, but not if its path was changed during the search.
            if (found != null && item.FilePath == missing)
            {
                ApplyRelocation(item, found);
            }

            // When playback moved on, the Next marker set above goes back to InQueue, unless
            // something else has changed the status meanwhile.
            if (generation != _playGeneration || !ReferenceEquals(_currentItem, item))
            {
                if (item.Status == PlaylistItemStatus.Next) item.Status = PlaylistItemStatus.InQueue;
                UpdateNextStatus();
                return;
            }
            if (found == null)
            {
                item.Status = PlaylistItemStatus.Playing;
                // The immediate flag queues the skip on the dispatcher instead of waiting
                // FailureSkipDelay.
                HandleTrackFailure($"archivo no encontrado ({missing})", immediate: true);
                return;
            }
            // During a commercial break the found file is kept in the row but not started.
            if (Commercial.IsInCommercialBreak)
            {
                return;
            }

            Play(item, startMs);
        }

        /// <summary>
        /// Builds the list of folders to search, in priority order: new folders from learned moves,
        /// then folders of tracks already played, then folders of any other row not in Error.
        /// Duplicates are dropped case-insensitively, and empty or unreadable folders are skipped.
        /// </summary>
        private List<string> KnownFolders(string missing)
        {
            var folders = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string folder)
            {
                if (!string.IsNullOrEmpty(folder) && seen.Add(folder)) folders.Add(folder);
            }
            string missingFolder = SafeFolder(missing);
            foreach (MovedFolder moved in Settings.MovedFolders)
            {
                Add(moved.NewFolder);
            }
            foreach (PlaylistItem item in PlaylistItems)
            {
                if (item.Status == PlaylistItemStatus.Played && CanSearchMoved(item))
                {
                    Add(SafeFolder(item.FilePath));
                }
            }
            foreach (PlaylistItem item in PlaylistItems)
            {
                // The cap of 30 is checked only in this third pass; the first two passes add
                // without a limit.
                if (folders.Count >= 30) break;
                if (item.Status != PlaylistItemStatus.Error && CanSearchMoved(item))
                {
                    Add(SafeFolder(item.FilePath));
                }
            }
            return folders;
        }

        /// <summary>
        /// Turns an invalid path into null instead of an exception; Add then ignores the null.
        /// </summary>
        private static string SafeFolder(string path)
        {
            try
            {
                return Path.GetDirectoryName(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Marks both the playlist and the on-air session dirty so the new path can be saved. It
        /// then records the folder pair and reloads metadata without awaiting it.
        /// </summary>
        private void ApplyRelocation(PlaylistItem item, MovedFileFinder.Found found)
        {
            item.Relocate(found.NewPath);
            IsPlaylistDirty = true;
            Lists.OnAir.SessionDirty = true;
            Logger.Info($"Archivo movido encontrado ({found.How}): «{Path.GetFileName(found.NewPath)}» en «{found.NewFolder}»");
            LearnMovedFolder(found.OldFolder, found.NewFolder);
            RefreshMetadataAsync(item);
        }

        /// <summary>
        /// Keeps learned folder pairs most-recent-first and saves settings only when the list
        /// changes. With [A→X, B→Y], learning B→Y moves it to the front and saves; learning A→X
        /// again changes nothing and saves nothing.
        /// </summary>
        private void LearnMovedFolder(string oldFolder, string newFolder)
        {
            if (string.IsNullOrEmpty(oldFolder) || string.IsNullOrEmpty(newFolder)) return;

            var folders = Settings.MovedFolders;
            MovedFolder known = folders.FirstOrDefault(p =>
                string.Equals(p.OldFolder, oldFolder, StringComparison.OrdinalIgnoreCase));
            if (known == null ||
                !string.Equals(known.NewFolder, newFolder, StringComparison.OrdinalIgnoreCase) ||
                folders.IndexOf(known) != 0)
            {
                folders.RemoveAll(p => string.Equals(p.OldFolder, oldFolder, StringComparison.OrdinalIgnoreCase));
                folders.Insert(0, new MovedFolder { OldFolder = oldFolder, NewFolder = newFolder });
                // Entries past MovedFileFinder.MaxLearned are dropped from the end, so the oldest
                // pair goes first.
                if (folders.Count > MovedFileFinder.MaxLearned)
                {
                    // With MaxLearned entries already stored, inserting one more and trimming
                    // removes the last entry.
                    folders.RemoveRange(MovedFileFinder.MaxLearned, folders.Count - MovedFileFinder.MaxLearned);
                }
                Storage.SaveSettings(Settings);
            }

            // Each pair is announced once for the lifetime of _announcedMoves, and the Error-row
            // repair runs only on that first announcement.
            if (!_announcedMoves.Add(oldFolder + "\n" + newFolder)) return;
            string notice = $"Los archivos de \"{oldFolder}\" estaban en \"{newFolder}\": la lista se corrige sola. Guárdala para dejarlo fijo.";
            Logger.Warn(notice);
            ShowOperatorNotice(notice);
            FixErrorRowsAsync(oldFolder, newFolder);
        }

        /// <summary>
        /// Puts back in the queue any Error rows whose path maps into the new folder and whose file
        /// now exists there. Rows are selected up front, then handled one at a time with a
        /// FixRowsPause between them.
        /// </summary>
        private async Task FixErrorRowsAsync(string oldFolder, string newFolder)
        {
            List<PlaylistItem> rows = PlaylistItems.Where(i =>
                i.Status == PlaylistItemStatus.Error && CanSearchMoved(i) &&
                MovedFileFinder.MapMoved(i.FilePath, oldFolder, newFolder) != null).ToList();
            int fixedCount = 0;
            foreach (PlaylistItem row in rows)
            {
                // The pause comes before the first row too.
                await Task.Delay(FixRowsPause);
                string target = MovedFileFinder.MapMoved(row.FilePath, oldFolder, newFolder);
                if (target == null) continue;
                bool exists;
                try
                {
                    // A timeout or any failure of the existence check counts as the file being
                    // absent.
                    exists = await Task.Run(() => File.Exists(target)).WaitAsync(RelocateTimeLimit);
                }
                catch
                {
                    exists = false;
                }
                // The row's status and its membership in the list are checked again, since either
                // may have changed during the pauses.
                if (exists && row.Status == PlaylistItemStatus.Error && PlaylistItems.Contains(row))
                {
                    row.Relocate(target);
                    row.Status = PlaylistItemStatus.InQueue;
                    fixedCount++;
                }
            }
            if (fixedCount == 0) return;
            Logger.Info($"{fixedCount} pistas en Error de «{oldFolder}» volvieron a la cola con la carpeta nueva");
            // Runs only when at least one row was fixed, so the Next marker can pick up a restored
            // row.
            UpdateNextStatus();
        }

        /// <summary>
        /// Reads metadata off the UI thread and drops the result if the item's path changed while
        /// the read ran. Any error is logged instead of thrown.
        /// </summary>
        private async Task RefreshMetadataAsync(PlaylistItem item)
        {
            try
            {
                string path = item.FilePath;
                MediaItem info = await Task.Run(() => Metadata.Read(path));
                if (item.FilePath != path) return;
                item.ApplyMetadata(info);
                Playlist.RecalculateTimes();
                OnPropertyChanged(nameof(TotalDurationText));
                // The now-playing properties are raised only when the refreshed row is the one on
                // air.
                if (ReferenceEquals(item, _currentItem))
                {
                    OnPropertyChanged(nameof(NowTitle));
                    OnPropertyChanged(nameof(NowArtist));
                    OnPropertyChanged(nameof(NowDuration));
                    OnPropertyChanged(nameof(NowCoverImage));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Metadatos del archivo movido", ex);
            }
        }

        /// <summary>
        /// A single timer is reused; stopping and restarting it gives each new notice the full
        /// NoticeDuration, even while an earlier notice is still showing.
        /// </summary>
        private void ShowOperatorNotice(string text)
        {
            OperatorNotice = text;
            if (_noticeTimer == null)
            {
                _noticeTimer = new DispatcherTimer { Interval = NoticeDuration };
                // The tick stops the timer, so it clears the text once per start.
                _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); OperatorNotice = ""; };
            }
            _noticeTimer.Stop();
            _noticeTimer.Start();
        }

        /// <summary>
        /// Runs after a track starts cleanly: the failure count resets, the media retry timer
        /// stops, and engine status returns to OK.
        /// </summary>
        private void OnTrackStartedOk()
        {
            _consecutiveFailures = 0;
            StopMediaRetry();
            if (EngineStatus != "OK")
            {
                EngineStatus = "OK";
            }
            if (_currentItem != null && !_currentItem.IsLiveInput)
            {
                // Live inputs do not update the on-screen now-playing graphic.
                Graphics.SetNowPlaying(_currentItem.Artist, _currentItem.DisplayTitle);
            }
            LogAiredTrack();
            PrepareCrossfade();
        }

        /// <summary>
        /// Every track that starts on air is written to the transmission log.
        /// Spots of a scheduled break are not logged here.
        /// </summary>
        private void LogAiredTrack()
        {
            // Break spots and repeated start events for the same row write no new entry.
            if (_currentItem == null || Commercial.IsInCommercialBreak) return;
            if (ReferenceEquals(_currentItem, _lastLoggedItem)) return;

            // The previous entry is closed first, so each entry is completed when the next track
            // starts.
            FinishAiredTrack();
            _lastLoggedItem = _currentItem;
            _airedEntry = new TransmissionLogEntry
            {
                Type = _isPlayingFiller ? "Relleno" : "Playlist",
                ItemName = _currentItem.DisplayTitle,
                FilePath = _currentItem.FilePath,
                DurationPlayed = _currentItem.Duration.TotalSeconds,
                PlaylistName = PlaylistTitle,
                Status = "Started"
            };
            // Kept apart from the entry so FinishAiredTrack can pass it when closing.
            _airedNominalSeconds = _currentItem.Duration.TotalSeconds;
            TransmissionLog.Log(_airedEntry);

            string artist = _currentItem.Artist;
            // Stream metadata is "Artist - Title", or the title alone when the artist is blank.
            Streaming.SendNowPlaying(string.IsNullOrWhiteSpace(artist)
                ? _currentItem.DisplayTitle : artist + " - " + _currentItem.DisplayTitle);
        }

        /// <summary>
        /// Completes the log entry of the track that just left the air, with its
        /// real running time and whether it was cut short.
        /// </summary>
        private void FinishAiredTrack()
        {
            if (_airedEntry == null) return;
            _airedEntry.Finish(DateTime.Now, _airedNominalSeconds, false);
            TransmissionLog.Update(_airedEntry);
            // Clearing the entry makes a second call do nothing until a new track is logged.
            _airedEntry = null;
        }

        /// <summary>
        /// Always logs the silence, but skips to the next track only when the setting is "Next" and
        /// automation mode is on.
        /// </summary>
        private void OnSilenceDetected(int seconds)
        {
            string title = _currentItem?.DisplayTitle ?? "(sin pista)";
            bool next = Settings.SilenceAction == "Next" && _autoMode;
            Logger.Warn($"Silencio al aire: {seconds} s en «{title}»" + (next ? "; se pasa a la siguiente pista" : ""));
            if (next)
            {
                PlayNext(false);
            }
        }

        /// <summary>
        /// A blank path counts as missing, and any path with "://" is never counted as missing;
        /// only other paths are checked on disk.
        /// </summary>
        private static bool IsMissingLocalFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
            if (path.Contains("://"))
            {
                return false;
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// Counts a failed start and decides how to continue. In a break, the spot is flagged
        /// failed for AdvanceAfterTrack; otherwise the current row is marked Error. Manual mode
        /// only shows ERROR. In auto mode, reaching MaxConsecutiveFailures outside a break enters
        /// media failure; otherwise a skip to the next track is scheduled.
        /// </summary>
        private void HandleTrackFailure(string reason, bool immediate = false)
        {
            _consecutiveFailures++;
            if (Commercial.IsInCommercialBreak)
            {
                Logger.Warn("Spot no emitido: " + reason);
                _spotFailed = true;
            }
            else
            {
                if (_currentItem != null)
                {
                    _currentItem.Status = PlaylistItemStatus.Error;
                }
                Logger.Warn("No se pudo emitir «" + _currentItem?.DisplayTitle + "»: " + reason);
            }

            if (!_autoMode)
            {
                PlaybackStatus = "ERROR";
                return;
            }
            // Inside a break the limit is not applied, so failing spots keep advancing through the
            // break.
            if (_consecutiveFailures >= MaxConsecutiveFailures && !Commercial.IsInCommercialBreak)
            {
                EnterMediaFailure();
                return;
            }
            // The scheduled skip is dropped if another play has started or auto mode was turned
            // off before it runs.
            int generation = _playGeneration;
            if (immediate)
            {
                // Background priority lets work already queued on the dispatcher run before the
                // skip.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_playGeneration != generation || !_autoMode) return;
                    PlayNext(false);
                }), DispatcherPriority.Background);
                return;
            }
            RunAfter(FailureSkipDelay, () =>
            {
                if (_playGeneration != generation || !_autoMode) return;
                PlayNext(false);
            });
        }

        /// <summary>
        /// Filler is tried first; the retry timer starts only when no filler could be played.
        /// </summary>
        private void EnterMediaFailure()
        {
            EngineStatus = "SIN MEDIOS";
            PlaybackStatus = "ERROR";
            Logger.Error($"{_consecutiveFailures} pistas seguidas no se pudieron emitir. " +
                         "¿Disco desconectado o carpeta movida? Se reintentará cada 30 s.");
            if (!TryPlayFiller())
            {
                StartMediaRetry();
            }
        }

        /// <summary>
        /// Decides what follows a finished track. In a break it moves to the next spot, or restores
        /// the show once no spots remain. Otherwise a parked scheduled event takes precedence over
        /// the next playlist track, and manual mode stops.
        /// </summary>
        private void AdvanceAfterTrack()
        {
            if (Commercial.IsInCommercialBreak)
            {
                Commercial.AdvanceToNextSpot(_spotFailed);
                // The failure flag applies to one spot only.
                _spotFailed = false;
                CommercialSpot nextSpot = Commercial.GetNextSpot();
                if (nextSpot != null)
                {
                    PlayCommercialSpot(nextSpot);
                }
                else
                {
                    RestoreFromCommercialBreakAsync();
                }
                return;
            }
            if (_isPlayingFiller)
            {
                _isPlayingFiller = false;
                // Puts back the row that was current before filler, so PlayNext continues from
                // there.
                CurrentItem = _resumeAfterFiller;
                _resumeAfterFiller = null;
            }
            if (_pendingScheduledEvent != null)
            {
                ScheduledEvent ev = _pendingScheduledEvent;
                _pendingScheduledEvent = null;
                ExecuteScheduledEvent(ev);
            }
            else if (_autoMode)
            {
                PlayNext(true);
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Plays a random supported file from the filler folder's top level only; subfolders are
        /// not listed. Returns false when the folder is unset, absent or empty of media, so the
        /// caller can fall back to retrying.
        /// </summary>
        private bool TryPlayFiller()
        {
            string folder = Settings.FillerFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            var files = Directory.EnumerateFiles(folder)
                .Where(MediaTypeDetector.IsSupportedMedia).ToList();
            if (files.Count == 0)
            {
                Logger.Warn("La carpeta de relleno no tiene archivos de audio/video: " + folder);
                return false;
            }
            string pick = files[Random.Shared.Next(files.Count)];
            _resumeAfterFiller = _currentItem;
            _isPlayingFiller = true;
            Logger.Warn("RELLENO DE EMERGENCIA: " + Path.GetFileName(pick));
            PreviewFile(pick);
            PlaybackStatus = "RELLENO";
            return true;
        }

        private void StartMediaRetry()
        {
            // Calling again while a timer exists keeps the existing one.
            if (_mediaRetryTimer != null) return;
            _mediaRetryTimer = new DispatcherTimer { Interval = MediaRetryInterval };
            _mediaRetryTimer.Tick += (_, _) => RetryMedia();
            _mediaRetryTimer.Start();
        }

        private void StopMediaRetry()
        {
            _mediaRetryTimer?.Stop();
            _mediaRetryTimer = null;
        }

        /// <summary>
        /// Each tick tries to start the row after the current one. Nothing happens in manual mode
        /// or with an empty list, and the timer stops once something is playing.
        /// </summary>
        private void RetryMedia()
        {
            if (!_autoMode || PlaylistItems.Count == 0) return;
            if (Playback.IsPlaying)
            {
                StopMediaRetry();
                return;
            }
            // Resetting the count lets this attempt fail up to the limit again before media
            // failure is re-entered.
            _consecutiveFailures = 0;
            int index = _currentItem != null ? PlaylistItems.IndexOf(_currentItem) : -1;
            // Wraps round the list: with 5 rows and the current at index 4, (4+1)%5 picks index 0;
            // with no current row, index -1 also picks index 0.
            PlaylistItem candidate = PlaylistItems[(index + 1) % PlaylistItems.Count];
            Logger.Info("Reintentando emisión desde «" + candidate.DisplayTitle + "»");
            Play(candidate);
        }

        /// <summary>
        /// One-shot delay on the dispatcher: the timer stops itself before running the action, so
        /// the action runs once.
        /// </summary>
        private static void RunAfter(TimeSpan delay, Action action)
        {
            var timer = new DispatcherTimer { Interval = delay };
            timer.Tick += (_, _) => { timer.Stop(); action(); };
            timer.Start();
        }

        /// <summary>
        /// Moves event handling onto the UI dispatcher. Aux events go to Aux only. Weather is
        /// prepared before anything else. A WaitForTrackEnd event that arrives while a track plays
        /// or is paused is parked for AdvanceAfterTrack; a later parked event replaces it. A
        /// cancelled fade is logged as a cancelled transition.
        /// </summary>
        private void OnEventTriggered(object sender, ScheduledEvent ev)
        {
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (ev.TargetsAux)
                    {
                        await Aux.ExecuteAsync(ev);
                        return;
                    }
                    await PrepareEventWeatherAsync(ev);
                    if (ev.EntryMode == EventEntryMode.WaitForTrackEnd &&
                        (Playback.IsPlaying || Playback.GetState() == PlaybackState.Paused))
                    {
                        _pendingScheduledEvent = ev;
                        Logger.Info("Evento en espera hasta fin de pista: " + ev.Name);
                        return;
                    }
                    // The return point is captured before any fade-out runs.
                    var returnPoint = NeedsReturnPoint(ev)
                        ? CaptureReturnPoint(ev.Name, ev.AfterEvent, ev.RewindSeconds, !ev.IsBreak)
                        : null;
                    if (ev.EntryMode == EventEntryMode.FadeOutThenStart && Playback.IsPlaying)
                    {
                        // Only one fade transition runs at a time; a new event cancels the
                        // previous fade.
                        _eventTransitionCts?.Cancel();
                        _eventTransitionCts = new CancellationTokenSource();
                        Logger.Info($"Aplicando fade out de {ev.TransitionDurationMs} ms para evento {ev.Name}");
                        // The fade lasts at least 250 ms, even when the event asks for less.
                        await Playback.FadeOutAndStopAsync(Math.Max(250, ev.TransitionDurationMs), _eventTransitionCts.Token);
                    }
                    // Any parked event is dropped, since this one takes the air now.
                    _pendingScheduledEvent = null;
                    ExecuteScheduledEvent(ev, returnPoint);
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn("Transicion cancelada para evento " + ev.Name);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error ejecutando evento", ex);
                }
            });
        }

        /// <summary>
        /// A break needs a return point unless a commercial break is already running. A playlist
        /// event needs one only if it has an end time, does not repeat, and no event return is
        /// already stored.
        /// </summary>
        private bool NeedsReturnPoint(ScheduledEvent ev)
        {
            if (ev.IsBreak) return !Commercial.IsInCommercialBreak;
            return ev.Type == EventType.Playlist && ev.EndTime.HasValue &&
                   ev.RepeatEveryMinutes == 0 && !_eventReturn.HasValue;
        }

        /// <summary>
        /// Starts an event's content. Aux events are started without waiting for them, and breaks
        /// are built and started without being awaited. A playlist event loads the M3U and plays
        /// its first row. An external command is launched through the shell.
        /// </summary>
        private void ExecuteScheduledEvent(ScheduledEvent ev, BreakReturnPoint returnPoint = null)
        {
            if (ev.TargetsAux)
            {
                _ = Aux.ExecuteAsync(ev);
                return;
            }
            // Taking the air is skipped for external commands even when the setting is on.
            if (Settings.ScheduledEventsTakeAir && ev.Type != EventType.ExternalCommand)
            {
                Switcher.TakeAutomationToAir("evento «" + ev.Name + "»");
            }
            if (ev.IsBreak)
            {
                CommercialBreak eventBreak = BuildEventBreak(ev);
                if (eventBreak != null)
                {
                    _ = StartEventBreakAsync(ev, eventBreak, returnPoint);
                }
                return;
            }

            switch (ev.Type)
            {
                case EventType.Playlist:
                    if (File.Exists(ev.TargetPath))
                    {
                        // The return point is remembered only when the playlist exists, before the
                        // current list is replaced.
                        RememberReturnPoint(ev, returnPoint);
                        Playlist.LoadFromM3U(ev.TargetPath);
                        CurrentPlaylistPath = ev.TargetPath;
                        Settings.LastPlaylistPath = ev.TargetPath;
                        Settings.IsPlaylistFromFile = true;
                        SaveSettings();
                        if (PlaylistItems.Count > 0)
                        {
                            Play(PlaylistItems[0]);
                        }
                    }
                    else Logger.Warn("No se encontro la playlist del evento: " + ev.TargetPath);
                    break;
                case EventType.ExternalCommand:
                    if (!string.IsNullOrWhiteSpace(ev.TargetPath))
                    {
                        try
                        {
                            // With UseShellExecute, the target can be a document opened by its
                            // associated program as well as a program.
                            Process.Start(new ProcessStartInfo { 
                                FileName = ev.TargetPath, 
                                Arguments = ev.Parameters, 
                                UseShellExecute = true 
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error comando externo", ex);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Logs any failure from the break, since callers start this method without awaiting it.
        /// </summary>
        private async Task StartEventBreakAsync(ScheduledEvent ev, CommercialBreak commercialBreak, BreakReturnPoint returnPoint)
        {
            try
            {
                bool commercial = ev.Type == EventType.CommercialBlock;
                await StartBreakAsync(commercialBreak, returnPoint, 0, commercial);
            }
            catch (Exception ex)
            {
                Logger.Error("Error en el corte del evento «" + ev.Name + "»", ex);
            }
        }

        /// <summary>
        /// Turns a break event into the break to run. Rows of a playlist that
        /// are not files are skipped.
        /// </summary>
        private CommercialBreak BuildEventBreak(ScheduledEvent ev)
        {
            // Builds the break for an event, or returns null when there is nothing to air. A
            // CommercialBlock whose target is a playlist file is handled like PlaylistBreak. A
            // CommercialBlock with a "tanda:" target refers to a saved break. All other events
            // read their file list from the event and drop files missing on disk.
            List<string> files;
            switch (ev.Type)
            {
                case EventType.TimeAnnouncement:
                case EventType.WeatherAnnouncement:
                    files = TimeAndWeatherFiles(ev);
                    if (files.Count == 0) return null;
                    break;
                case EventType.RandomFolder:
                {
                    (string File, int Position, int Total)? pick = RandomFolder.Pick(ev.TargetPath, ev.PlayedFromFolder);
                    // A null pick means the folder is absent or holds no audio or video.
                    if (pick == null)
                    {
                        Logger.Warn($"Evento «{ev.Name}»: la carpeta no existe o no tiene audio ni video ({ev.TargetPath})");
                        return null;
                    }
                    // The take is remembered so the next round cannot repeat it.
                    Scheduler.SaveEvents();
                    Logger.Info($"Carpeta al azar «{ev.Name}»: {Path.GetFileName(pick.Value.File)} ({pick.Value.Position} de {pick.Value.Total} en esta vuelta)");
                    files = new List<string> { pick.Value.File };
                    break;
                }
                case EventType.CommercialBlock when M3UParser.IsPlaylistFile(ev.TargetPath):
                case EventType.PlaylistBreak:
                {
                    if (!File.Exists(ev.TargetPath))
                    {
                        Logger.Warn("No se encontró la playlist del evento: " + ev.TargetPath);
                        return null;
                    }
                    List<(string File, double Seconds)> entries = BreakContent.FilesOfPlaylist(ev.TargetPath, out int playerLinks);
                    if (playerLinks > 0)
                    {
                        Logger.Warn($"Evento «{ev.Name}»: {playerLinks} filas de la playlist no son archivos y no entran en el corte");
                    }
                    string kind = ev.Type == EventType.CommercialBlock ? "Comercial" : "Evento";
                    // Each playlist entry brings its own cutting point; anything
                    // without one gets the folder's remembered point.
                    return Checked(ev, BreakContent.FromFiles(
                        ev.Name,
                        entries.Select(e => e.File),
                        kind,
                        ev.AfterEvent,
                        ev.RewindSeconds,
                        (f) =>
                        {
                            // If a file appears twice in the playlist, the first entry's seconds
                            // apply; a value of 0 falls back to the stored skip for that file.
                            double own = entries.First(e => e.File == f).Seconds;
                            return own > 0 ? own : AnnouncementStore.SkipSeconds(UserDataPath, f);
                        }));
                }
                default:
                    if (ev.Type == EventType.CommercialBlock &&
                        ev.TargetPath.StartsWith("tanda:", StringComparison.OrdinalIgnoreCase))
                    {
                        CommercialBreak saved = SavedBreakOf(ev.TargetPath);
                        if (saved == null)
                        {
                            Logger.Warn("Evento «" + ev.Name + "»: la tanda guardada ya no existe");
                            return null;
                        }
                        // The spots list is copied with ToList, and the event's after-break and
                        // rewind settings are set on the result.
                        CommercialBreak copy = saved.WithSpots(saved.Name, saved.Spots.ToList());
                        copy.AfterBreak = ev.AfterEvent;
                        copy.RewindSeconds = ev.RewindSeconds;
                        return Checked(ev, copy);
                    }
                    files = ev.TargetFiles();
                    break;
            }
            // Web addresses are not checked on disk and are never dropped here.
            var missing = files.Where(f => !f.Contains("://") && !File.Exists(f)).ToList();
            foreach (string f in missing)
            {
                Logger.Warn("Evento «" + ev.Name + "»: no se encontró " + f);
            }
            string kindName = ev.Type == EventType.CommercialBlock ? "Comercial" : "Evento";
            // Except also removes duplicates, so a file listed twice in the event airs once.
            return Checked(ev, BreakContent.FromFiles(ev.Name, files.Except(missing), kindName, ev.AfterEvent,
                ev.RewindSeconds, (f) => AnnouncementStore.SkipSeconds(UserDataPath, f)));
        }

        /// <summary>
        /// The spoken time announcement, with the prepared weather clips at the end.
        /// </summary>
        private List<string> TimeAndWeatherFiles(ScheduledEvent ev)
        {
            // Time voices come first, followed by the weather clips.
            var files = new List<string>();
            if (ev.SaysTime)
            {
                DateTime now = DateTime.Now;
                // A time announcement carries its own hour voices; every other
                // event speaks from the shared folder.
                string timeFolder = ev.Type == EventType.TimeAnnouncement
                    ? TimeAnnouncer.FolderOr(ev.TargetPath)
                    : TimeVoicesFolder;
                // An empty voice list is logged with the hour and adds no files.
                IReadOnlyList<string> voice = TimeAnnouncer.FilesFor(timeFolder, now);
                if (voice.Count == 0)
                {
                    Logger.Warn($"Hora certera: no hay voz para las {now:HH} en «{timeFolder}»");
                }
                else
                {
                    Logger.Info($"Hora certera: {now:HH:mm} ({string.Join(" + ", voice.Select(Path.GetFileNameWithoutExtension))})");
                }
                files.AddRange(voice);
            }
            if (ev.SaysWeather)
            {
                // Only the prepared weather clips still on disk are played.
                IReadOnlyList<string> weather = ev.PreparedClips;
                if (weather != null)
                {
                    files.AddRange(weather.Where(File.Exists));
                }
            }
            // Prepared clips are used once.
            ev.PreparedClips = null;
            return files;
        }

        private CommercialBreak Checked(ScheduledEvent ev, CommercialBreak commercialBreak)
        {
            // A break with no spots is reported and turned into null, which callers treat as
            // nothing to start.
            if (commercialBreak.Spots.Count > 0) return commercialBreak;
            Logger.Warn("Evento «" + ev.Name + "»: no hay nada que emitir");
            return null;
        }

        private CommercialBreak SavedBreakOf(string target)
        {
            // Reads the number after the prefix: "tanda:42" gives id 42, and a non-numeric rest
            // gives null. The prefix length is used, not its case, so "TANDA:42" also works.
            if (!long.TryParse(target.Substring("tanda:".Length), out long id)) return null;
            // Only breaks in Commercial.ScheduledBreaks are searched, and the first with a
            // matching id is used.
            return Commercial.ScheduledBreaks.Select(sc => sc.Break).FirstOrDefault(cb => cb.Id == id);
        }

        /// <summary>
        /// Saves the session once every <see cref="SessionSaveEveryTicks"/>.
        /// </summary>
        private void SessionTick()
        {
            // With SessionSaveEveryTicks at N, calls 1 to N-1 return early, and call N resets the
            // counter and saves.
            if (++_sessionTickCounter < SessionSaveEveryTicks) return;
            _sessionTickCounter = 0;
            SaveSession();
        }
    }
}
