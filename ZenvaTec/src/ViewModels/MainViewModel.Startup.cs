/*
 * Builds and wires the main view model at startup, then handles runtime settings, shutdown and the
 * return from commercial breaks. The constructor creates logging and settings first, then the
 * license, hardware detection, the mix engine and the services that take the engine. After that it
 * subscribes to their events, starts the timers, restores the session and queues background work.
 * Handlers raised by playback, the engine or the logger are posted to the UI dispatcher before
 * they touch bound properties. During a break, CaptureReturnPoint records what was sounding,
 * MarkInterrupted sets that row's status, and ReturnToAsync resumes, restarts or advances, using
 * FindReturnItem to locate the row again.
 */
using LibVLCSharp.Shared;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.Services.Streaming;
using MediaType = ZenvaTec.Models.MediaType;

namespace ZenvaTec.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The order of construction matters: Settings must exist before the YouTube fields read
        /// it, and the resolution must be valid before MixEngine is built. Engine must exist before
        /// Outputs, Playback, Streaming and Recording, which all receive it.
        /// </summary>
        public MainViewModel()
        {
            var startupWatch = Stopwatch.StartNew();

            // El registro y la configuración se crean primero: cualquier otro
            // servicio puede necesitar escribir en el log desde el arranque.
            Logger = new LoggingService();
            // La biblioteca de YouTube avisa por esta misma via, sin depender
            // de la interfaz.
            ZenvaTec.Services.YouTubeService.Log = m => Logger.Warn(m);
            ZenvaTec.Services.YouTubeService.RememberFolder =
                f => { if (Settings != null) { Settings.YouTubeFolder = f;
                       SaveSettings(); } };
            SafeImage.Log = m => Logger.Warn(m);
            Storage = new StorageService(Logger);
            Settings = Storage.LoadSettings();
            // A missing saved folder or browser becomes an empty string, so YouTubeService never
            // receives null for these fields.
            ZenvaTec.Services.YouTubeService.ChosenFolder = Settings.YouTubeFolder ?? "";
            ZenvaTec.Services.YouTubeService.CookiesBrowser = Settings.YouTubeCookiesBrowser ?? "";
            ZenvaTec.Services.YouTubeService.RememberBrowser = b =>
            {
                if (Settings == null) return;
                Settings.YouTubeCookiesBrowser = b;
                SaveSettings();
            };
            // La licencia va aqui: los servicios de abajo reciben lo que permite.
            StartLicense();
            // File logging is configured only now, with the saved path and switch, because those
            // values come from the loaded Settings.
            Logger.Configure(Settings.LogPath, Settings.EnableFileLogging);
            Logger.Info("ZenvaTec iniciando");

            Logger.Info($"Startup: settings cargados en {startupWatch.ElapsedMilliseconds} ms");

            // LogWritten feeds the on-screen log list through Logger_LogWritten, which posts each
            // line to the dispatcher.
            Logger.LogWritten += Logger_LogWritten;
            StartErrorReports();
            TransmissionLog = new TransmissionLogService(Logger);

            // El motor de medios reporta por la misma via que el resto.
            EngineLog.Message += (level, message) =>
            {
                if (level == EngineLogLevel.Error) Logger.Error(message);
                else if (level == EngineLogLevel.Warning) Logger.Warn(message);
                else Logger.Info(message);
            };
            // The notice is posted to the dispatcher. If Application.Current is null, the
            // null-conditional drops it.
            EngineLog.Notice += m =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => ShowOperatorNotice(m)));
            // Detección de hardware y modo de trabajo.
            Hardware = HardwareInfo.Detect();
            Hardware.HardwareEncoders = Settings.DetectedEncoders;
            HardwareDecode.HevcOnProcessor = Hardware.HevcNotOnGpu;
            if (Hardware.HevcNotOnGpu)
                Logger.Info("Video: esta placa no decodifica HEVC entero; el HEVC lo decodifica el procesador");
            Services.Performance.Apply(Settings.PerformanceMode, Hardware);
            Services.Performance.SetGpuDecoding(Settings.GpuDecoding);
            Logger.Info($"Equipo: {Hardware.Summary} → modo «{Services.Performance.Current.Name}»");
            // Formato de salida antes del motor de mezcla.
            if (Array.IndexOf(OutputManager.Resolutions, Settings.ProgramResolution) < 0)
                Settings.ProgramResolution = Hardware.IsModest ? "720p" : "1080p";
            // Motor de mezcla antes de los servicios que lo necesitan.
            Engine = new MixEngine(OutputManager.ProgramFormat(Settings));
            // Stream resolution receives the engine's output height, so a YouTube source is
            // resolved against the program format in use.
            Engine.ResolveStream = d =>
                ZenvaTec.Services.YouTubeService.Resolve(
                    d.Source, d.Quality, Engine.Format.Height, Logger);
            Engine.FfmpegPath = FfmpegLocator.Resolve(Settings.FfmpegPath);
            Engine.ImageLoader = new SetImageLoader(Logger.Warn);
            ApplyMasterGain();
            // Servicios.
            Outputs = new OutputManager(Engine, Logger);
            Metadata = new MetadataService(Logger);
            Playback = new PlaybackService(Engine, Logger);
            InitCrossfade();
            // The automation player is set as the video program before Start, so the compositor
            // begins with it on air.
            Engine.Video.SetProgram(Playback.Automation);
            Engine.Video.UseGpu(Settings.GpuCompose);
            Engine.Video.Start();
            Logger.Info($"Startup: motor de mezcla listo ({Engine.Format}) en {startupWatch.ElapsedMilliseconds} ms");

            // VU meters: un solo temporizador lee los niveles cada 50 ms.
            _vuTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _vuTimer.Tick += VuTimer_Tick;
            _vuTimer.Start();
            Lists = new PlaylistTabsViewModel(() => new PlaylistService(Metadata, Logger));
            Scheduler = new SchedulerService(Storage, Logger);
            // Commercials read Entitlements once, at construction. Streaming limits further down
            // are a delegate that reads License.Entitlements on each call instead.
            Commercial = new CommercialService(TransmissionLog, Logger)
                         { Allowed = Entitlements.Commercials };
            Graphics = new GraphicsService(Logger)
                       { Animated = new AnimatedGraphics(Engine, Logger) };
            TitleTemplates = new TitleTemplateService(App.AppDataPath, Logger);
            Graphics.Templates = TitleTemplates;
            // When Settings.Brand is null, the delegate creates a BrandTheme and stores it in
            // Settings, so later calls return that same theme.
            Graphics.Brand = () => Settings.Brand ??= new BrandTheme();
            TitleTemplates.Changed += Graphics.RefreshTemplates;
            // All six loaders share one try. If one throws, the collections after it stay empty
            // while those already filled keep their items.
            try
            {
                foreach (var o in Storage.LoadLogos()) Graphics.Logos.Add(o);
                foreach (var t in Storage.LoadCGTexts()) Graphics.CGTexts.Add(t);
                foreach (var b in Storage.LoadBanners()) Graphics.Banners.Add(b);
                foreach (var t in Storage.LoadTickers()) Graphics.Tickers.Add(t);
                foreach (var t in Storage.LoadTimers()) Graphics.Timers.Add(t);
                foreach (var t in Storage.LoadTemplateGraphics()) Graphics.TemplateGraphics.Add(t);
            }
            catch (Exception ex)
            { Logger.Error("Error al cargar gráficos guardados al iniciar", ex); }
            // Servidor vMix: compatibilidad para que otros programas hablen con ZenvaTec
            // como si fuera vMix.
            Vmix = new VmixService(Settings, Logger);
            // Settings is passed as a lambda, so StreamHub reads whatever Settings object the view
            // model holds at the moment of the call.
            Streaming = new StreamHub(Engine, Outputs, Storage, Logger, () => Settings,
                                       App.AppDataPath)
                        // pide el limite que toca en ese momento.
                        { Limits = () => License.Entitlements };
            MigrateOldStreamingSettings();
            // Grabacion del programa.
            Recording = new RecordingService(Engine, Outputs, Logger);
            Recording.Notice += ShowOperatorNotice;
            Witness = new WitnessRecorder(Engine, Outputs, Logger);
            // Silence only counts while the automation is playing and the automation player is the
            // video program. Live inputs and other sources never trigger it.
            Silence = new SilenceWatch(Engine.Audio,
                () => Playback.IsPlaying && Engine.Video.Program == Playback.Automation)
                      { LimitSeconds = Settings.SilenceSeconds };
            Silence.SilenceDetected += OnSilenceDetected;
            // ApplyDuck runs before Silence.Start, so the watcher starts with the ducking already
            // applied.
            ApplyDuck();
            Silence.Start();
            Switcher = new SwitcherViewModel(Engine, Playback, Storage, Logger, Settings);
            Pads = new PadsViewModel(Engine.Audio.Pads, Storage, Logger, Settings, SaveSettings)
                   { CuePlayer = Engine.Audio.Cue.Pads };
            // The routing event is posted to the dispatcher before ShowCoverArt is re-raised, so
            // the binding updates on the UI thread.
            Engine.Video.RoutingChanged += (_, _) =>
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => OnPropertyChanged(nameof(ShowCoverArt))));
            InputMetersTick += Switcher.UpdateMeters;
            Logger.Info($"Startup: servicios creados en {startupWatch.ElapsedMilliseconds} ms");

            // _volume must be set before ApplyRuntimeSettings, which passes it to
            // Playback.SetVolume.
            _volume = Settings.DefaultVolume;
            LoadPlayMode();
            ApplyRuntimeSettings();

            Playback.EndReached += Playback_EndReached;
            // A start during a commercial or filler keeps the COMERCIAL or RELLENO status. Any
            // other start shows REPRODUCIENDO.
            Playback.PlaybackStarted += (s, e) => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (PlaybackStatus != "COMERCIAL" && PlaybackStatus != "RELLENO")
                    PlaybackStatus = "REPRODUCIENDO";
                OnTrackStartedOk();
            }));
            // Func<string> wraps an assignment expression whose string result is ignored. Only the
            // PlaybackStatus change matters.
            Playback.PlaybackPaused += (s, e) => Application.Current.Dispatcher.BeginInvoke(new Func<string>(() => PlaybackStatus = "PAUSADO"));
            Playback.PlaybackStopped += (s, e) => Application.Current.Dispatcher.BeginInvoke(new Func<string>(() => PlaybackStatus = "DETENIDO"));
            Playback.PlaybackError += (s, msg) => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                HandleTrackFailure("VLC no pudo reproducirlo (" + msg + ")", false)));

            // Only changes to the on-air list refresh the count, duration and next-track
            // properties. Edits in other tabs are ignored here.
            Lists.ListChanged += doc =>
            {
                if (doc != Lists.OnAir) return;
                OnPropertyChanged(nameof(ItemCount));
                OnPropertyChanged(nameof(TotalDurationText));
                OnPropertyChanged(nameof(NextTitle));
                OnPropertyChanged(nameof(NextArtist));
            };
            Lists.OnAirChanged += _ => OnOnAirListChanged();

            Scheduler.EventTriggered += OnEventTriggered;
            Scheduler.Start();
            TemplateRenderer.Variables = WeatherVariable;
            Commercial.Start();
            Commercial.BreakDue += Commercial_BreakDue;
            Logger.Info($"Startup: scheduler + comerciales listo en {startupWatch.ElapsedMilliseconds} ms");

            // UI tick: cada 0,5 s. Reloj + progreso.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _uiTimer.Tick += UiTimer_Tick;
            _uiTimer.Start();

            InitLoudness();

            // The session is restored only after every service, timer and event handler exists,
            // because restoring can start playback.
            RestoreSession();
            InitAux();
            Logger.Info($"Startup: sesion restaurada en {startupWatch.ElapsedMilliseconds} ms");
            Logger.Info($"Startup completo en {startupWatch.ElapsedMilliseconds} ms");

            // ApplicationIdle priority makes the stream resume wait until the dispatcher has
            // finished all higher-priority pending work.
            Application.Current.Dispatcher.BeginInvoke(new Action(ResumeStreamingAfterRestart),
                                                       DispatcherPriority.ApplicationIdle);

            // The retest is fire-and-forget: the discard drops the task, and RetestEncodersAsync
            // saves the new signature when it completes.
            if (Settings.EncodersTestedWith !=
                FfmpegLocator.Signature(Settings.FfmpegPath))
                _ = RetestEncodersAsync();

            // Licencia vigente al arrancar, en segundo plano.
            CheckLicenseInBackground();

            StartCommunityPolling();
        }

        /// <summary>
        /// Lines are inserted at the top, newest first, and the list is trimmed from the end to 300
        /// entries. The work runs on the dispatcher because log lines can come from any thread.
        /// </summary>
        private void Logger_LogWritten(object? sender, string line)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LogEntries.Insert(0, line);
                while (LogEntries.Count > 300)
                    LogEntries.RemoveAt(LogEntries.Count - 1);
            }));
        }

        /// <summary>
        /// Scheduling and commercials stop first so no new event starts during the teardown.
        /// Playback is disposed before the engine it plays into. The negated flag is passed to
        /// Streaming, SaveSession and Aux. Every step shares one try, so an exception skips all the
        /// steps after it.
        /// </summary>
        public void Shutdown(bool systemShutdown = false)
        {
            try
            {
                _eventTransitionCts?.Cancel();
                Scheduler.Stop();
                Commercial.Stop();
                Streaming.Shutdown(!systemShutdown);
                if (Recording.IsRecording) Recording.Stop();
                Witness.Stop();
                SaveSession(true, !systemShutdown);
                Aux?.Shutdown(!systemShutdown);
                Playback.Stop();
                ShutdownLoudness();
                FinishAiredTrack();
                Playback.Dispose();
                _vuTimer.Stop();
                Engine.Dispose();
                StopCommunity();
                Logger.Info("ZenvaTec cerrando");
            }
            catch { /* best effort al cerrar */ }
        }

        #region Configuración y runtime

        /// <summary>
        /// The program audio device is reapplied only when the saved device differs from the last
        /// one applied. When it changes, _appliedCueDevice is set to null, which forces
        /// ApplyCueDevice to re-check the cue output against the new program output.
        /// </summary>
        public void ApplyRuntimeSettings()
        {
            Logger.Configure(Settings.LogPath, Settings.EnableFileLogging);
            Playback.SetVolume(_volume);
            if (_appliedAudioDevice != Settings.PgmAudioDevice)
            {
                _appliedAudioDevice = Settings.PgmAudioDevice;
                Playback.ApplyAudioDevice(Settings.PgmAudioDevice);
                _appliedCueDevice = null;     // la escucha previa sigue a la salida principal
            }
            ApplyCueDevice();
            ApplyLoudnessSettings();
        }

        /// <summary>
        /// Settings are saved first and then reapplied, so every caller of SaveSettings also
        /// updates logging, volume, devices and loudness.
        /// </summary>
        public void SaveSettings()
        {
            Storage.SaveSettings(Settings);
            ApplyRuntimeSettings();
        }

        /// <summary>Escucha previa.</summary>
        public CueViewModel Cue => _cue ??= new CueViewModel(Engine.Audio.Cue, Logger, Settings,
            () => Storage.SaveSettings(Settings));

        public bool CueAvailable => Engine.Audio.Cue.IsAvailable;

        /// <summary>Enciende la escucha previa, la apaga o le cambia la salida y la
        /// ganancia segun la configuracion actual.</summary>
        private void ApplyCueDevice()
        {
            var cue = Engine.Audio.Cue;
            // The gain in decibels becomes a linear factor of 10^(dB/20). For example, 0 dB gives
            // 1.0 and -6 dB gives about 0.501. Gain is set on every call, even when the device has
            // not changed.
            cue.Gain = (float)Math.Pow(10, Settings.CueGainDb / 20.0);

            // Start or stop runs only when the cue device setting differs from the last applied
            // value, so a call that only changes the gain does not restart the output.
            if (_appliedCueDevice == Settings.CueAudioDevice) return;
            _appliedCueDevice = Settings.CueAudioDevice;

            // An empty device stops the cue. A device that AudioDevices.Same matches to the
            // program output also stops it, with a warning. Any other device starts it.
            if (string.IsNullOrWhiteSpace(Settings.CueAudioDevice)) cue.Stop();
            else if (AudioDevices.Same(Settings.CueAudioDevice, Settings.PgmAudioDevice))
            {
                cue.Stop();
                Logger.Warn("Escucha previa apagada: los auriculares elegidos son la misma salida que va al aire");
            }
            else cue.Start(Settings.CueAudioDevice);

            // When the cue output is unavailable, the IsCue flag is cleared on every switcher
            // tile.
            if (!cue.IsAvailable) foreach (var t in Switcher.Tiles) t.IsCue = false;
            OnPropertyChanged(nameof(CueAvailable));
        }

        #endregion

        /// <summary>Lo detectado al arrancar.</summary>
        public Services.HardwareInfo Hardware { get; private set; }

        /// <summary>
        /// This saves through Storage directly rather than SaveSettings, so ApplyRuntimeSettings
        /// does not run for a mode change.
        /// </summary>
        public void SetPerformanceMode(string mode)
        {
            Settings.PerformanceMode = mode;
            Services.Performance.Apply(mode, Hardware);
            Storage.SaveSettings(Settings);
            Logger.Info("Modo de trabajo: «" + Services.Performance.Current.Name + "»"
                        + (mode == "Auto" ? " (automático)" : ""));
        }

        /// <summary>Entra en vigor con el próximo video.</summary>
        public void SetGpuDecoding(bool on)
        {
            // Asking for the mode already in use returns at once without logging anything.
            if (Services.Performance.GpuDecoding == on) return;
            Services.Performance.SetGpuDecoding(on);
            Logger.Info(on
                ? "Decodificación de video: con la placa (desde el próximo video)"
                : "Decodificación de video: con el procesador (desde el próximo video)");
        }

        public void SetGpuCompose(bool on)
        {
            // The call returns early when the requested mode is already active. The one exception
            // is GPU requested, already in use, with a GpuProblem recorded; in that case
            // UseGpu(true) is called again.
            if (Engine.Video.UsesGpu == on && (!on || Engine.Video.GpuProblem == null)) return;
            Engine.Video.UseGpu(on);
            if (!on)
                Logger.Info("Composición del video: con el procesador (elegido en Preferencias)");
        }

        /// <summary>
        /// There are three texts: processor with no reason, processor with the GpuProblem reason,
        /// or the name of the GPU composer.
        /// </summary>
        public string ComposerStatus
        {
            get
            {
                if (!Engine.Video.UsesGpu)
                {
                    var why = Engine.Video.GpuProblem;
                    return why == null ? "Ahora compone el procesador."
                                       : "Ahora compone el procesador: " + why + ".";
                }
                return "Ahora compone la " + Engine.Video.ComposerName + ".";
            }
        }

        /// <summary>
        /// The encoder test is awaited without the dispatcher. Only the results are written on it,
        /// into both Hardware and Settings.
        /// </summary>
        public async Task RetestEncodersAsync()
        {
            var builds = FfmpegLocator.Builds(Settings.FfmpegPath);
            var nvenc = HardwareInfo.NvencApiVersion();
            var test = await HardwareInfo.TestHardwareEncodersAsync(builds);
            var working = test.Working;
            var notes = test.Notes;

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Hardware.HardwareEncoders = working;
                Settings.DetectedEncoders = working;
                Settings.EncoderNotes = notes;
                Settings.EncoderFfmpeg = test.FfmpegFor;
                Settings.NvencApi = nvenc ?? "";
                Settings.EncodersTestedWith = FfmpegLocator.Signature(Settings.FfmpegPath);
                Storage.SaveSettings(Settings);
                if (nvenc != null) Logger.Info("Controlador NVIDIA: admite NVENC " + nvenc);
                // FfmpegFor pairs each working encoder with a build path. The build's display name
                // is looked up in the same builds list.
                foreach (var (enc, path) in test.FfmpegFor)
                    Logger.Info("Codificación con " + VideoEncoders.DisplayName(enc) + ": " +
                                builds.First(b => b.Path == path).Name);
                Logger.Info(working.Count == 0
                    ? "Codificación por placa: ninguna disponible en esta PC; se usa el procesador (x264)"
                    : "Codificación por placa disponible: " + string.Join(", ", working.Select(VideoEncoders.DisplayName)));
                foreach (var n in notes) Logger.Warn("Codificación por placa — " + n);
            });
        }

        /// <summary>Donde volver cuando terminen los cortes.</summary>
        private BreakReturnPoint CaptureReturnPoint(string name, AfterBreak after, int rewindSeconds,
                                                    bool keepList = false)
        {
            // The current item counts only if it is still in the playlist. Otherwise the break
            // records no track to return to.
            var sounding = _currentItem != null && PlaylistItems.Contains(_currentItem)
                ? _currentItem : null;
            var s = Playback.GetState();
            // Buffering (which PlaybackService also reports while opening) counts as playing, so
            // a track caught while loading is still resumed.
            bool wasPlaying = s == PlaybackState.Playing || s == PlaybackState.Buffering;
            // Position and length are taken only while playing, and the position is floored at
            // zero. A stopped player records 0 for both.
            long pos = wasPlaying ? Math.Max(0, Playback.GetTimeMs()) : 0;
            long length = wasPlaying ? Playback.GetLengthMs() : 0;
            var rp = new BreakReturnPoint
            {
                Name = name, Item = sounding, FilePath = sounding?.FilePath ?? "",
                Index = sounding != null ? PlaylistItems.IndexOf(sounding) : -1,
                PositionMs = pos, Volume = _volume, WasAutoMode = _autoMode,
                After = after, RewindSeconds = Math.Clamp(rewindSeconds, 0, 30)
            };
            if (sounding != null)
            {
                // Reasons are checked in order: live input, special or block row, already played.
                // The first one that matches sets GoNextReason.
                rp.GoNextReason = sounding.IsLiveInput ? "era una entrada en vivo"
                    : sounding.IsSpecial || sounding.IsBlock ? "era una fila especial"
                    : sounding.Status == PlaylistItemStatus.Played ? "ya había terminado" : null;
                // Idle means the track had no reason to skip and was not playing. An idle row is
                // left stopped when the break returns.
                rp.Idle = rp.GoNextReason == null && !wasPlaying;
                // A track still playing with less than NearEndMs remaining is marked to go to the
                // next track. For example, length 200000 and position 195000 leave 5000 ms, and
                // that is compared with NearEndMs.
                if (rp.GoNextReason == null && !rp.Idle && length > 0 && length - pos < NearEndMs)
                    rp.GoNextReason = "le faltaban menos de 10 s";
            }
            // With keepList, a copy of the rows plus the path, file and dirty flags is stored.
            // ReturnToAsync passes these to RestoreListInMemory.
            if (keepList)
            {
                rp.Items = PlaylistItems.ToList();
                rp.PlaylistPath = CurrentPlaylistPath;
                rp.SettingsPlaylistPath = Settings.LastPlaylistPath;
                rp.IsPlaylistFromFile = Settings.IsPlaylistFromFile;
                rp.PlaylistDirty = IsPlaylistDirty;
            }
            Logger.Info(sounding == null
                ? $"Corte «{name}»: no sonaba ninguna pista de la lista"
                : $"Corte «{name}»: interrumpe «{sounding.DisplayTitle}» en {FormatPosition(pos)}"
                    + (rp.GoNextReason != null ? " (al volver sigue la siguiente: " + rp.GoNextReason + ")"
                       : rp.Idle ? " (estaba detenida)"
                       : $"; al terminar {AfterBreakText.Describe(after)}"));
            return rp;
        }

        /// <summary>Cuenta lo sonado y pone la pista como la deja el corte: interrumpida en
        /// su tiempo (NO reproducida) si faltaba para el final, o reproducida y de
        /// paso a la siguiente si ya había terminado.</summary>
        private void MarkInterrupted(BreakReturnPoint rp)
        {
            // Aired time is accounted for before the status changes, even when nothing from the
            // list was sounding.
            FinishAiredTrack();
            var sounding = rp.Item;
            if (sounding == null) return;
            // Entrada en vivo interrumpida: se apaga, como cualquier
            // pista que no vuelve.
            if (sounding.IsLiveInput)
            {
                StopLiveTimer();
                Switcher.TakeAutomationToAir("corte «" + rp.Name + "»");
            }
            // A row with a skip reason becomes Played. A playing row becomes Interrupted with its
            // position text. An idle row keeps its status.
            if (rp.GoNextReason != null) sounding.Status = PlaylistItemStatus.Played;
            else if (!rp.Idle) { sounding.InterruptedAt = FormatPosition(rp.PositionMs);
                                 sounding.Status = PlaylistItemStatus.Interrupted; }
        }

        /// <summary>Deshace lo que el corte tocó en la memoria de la lista y pone en el aire a la pista
        /// que sonaba.</summary>
        private async Task ReturnToAsync(BreakReturnPoint rp)
        {
            // The list is restored before the search, so FindReturnItem looks through the rows as
            // they were before the break.
            if (rp.Items != null) RestoreListInMemory(rp);
            var target = FindReturnItem(rp);
            var interrupted = rp.Item;
            // Both the interrupted row and the target go back to InQueue. They can differ when the
            // target was found by file path.
            if (interrupted != null && interrupted.Status == PlaylistItemStatus.Interrupted)
                interrupted.Status = PlaylistItemStatus.InQueue;
            if (target != null && target.Status == PlaylistItemStatus.Interrupted)
                target.Status = PlaylistItemStatus.InQueue;
            // Without a target, playback stops when nothing was sounding or the list is empty.
            // Otherwise the row at the clamped index plays: index 7 in a 5-row list plays row 4.
            if (target == null)
            {
                // Nada que retomar.
                if (rp.Item == null || PlaylistItems.Count == 0)
                {
                    Logger.Info("Fin del corte «" + rp.Name + "»: no había pista de la lista; la automatización queda detenida");
                    Stop();
                    return;
                }
                target = PlaylistItems[Math.Clamp(rp.Index, 0, PlaylistItems.Count - 1)];
                Logger.Warn($"Fin del corte «{rp.Name}»: la pista interrumpida ya no está en la lista; sigue «{target.DisplayTitle}»");
                Play(target);
                return;
            }
            // An idle return selects the target as current but leaves the automation stopped.
            if (rp.Idle)
            {
                Logger.Info("Fin del corte «" + rp.Name + "»: la automatización estaba detenida y así queda");
                CurrentItem = target;
                Stop();
                return;
            }
            // ContinueWhereItWas turns into NextTrack whenever the capture found a reason to skip
            // the track.
            var after = rp.GoNextReason != null && rp.After == AfterBreak.ContinueWhereItWas
                ? AfterBreak.NextTrack : rp.After;
            switch (after)
            {
                // Marking the target Played before PlayNext makes the automation continue after
                // it. In manual mode it only stops.
                case AfterBreak.NextTrack:
                    target.Status = PlaylistItemStatus.Played;
                    CurrentItem = target;
                    Logger.Info($"Fin del corte «{rp.Name}»: sigue la siguiente después de «{target.DisplayTitle}»");
                    if (_autoMode) PlayNext();
                    else Stop();
                    break;
                case AfterBreak.RestartTrack:
                    Logger.Info($"Fin del corte «{rp.Name}»: «{target.DisplayTitle}» vuelve a empezar");
                    Play(target);
                    break;
                default:                            // retomar
                    // The resume point is the captured position minus the rewind, floored at zero.
                    // For example, 125000 ms with 5 s gives 120000, and 3000 ms with 5 s gives 0.
                    long at = Math.Max(0, rp.PositionMs - rp.RewindSeconds * 1000L);
                    // Dipping to black applies only when seeking into a non-audio track that is on
                    // the program output and not already faded.
                    bool dip = at > 0 && target.Type != MediaType.Audio
                               && Engine.Video.Program == Playback.Automation
                               && !Engine.Video.IsFadedToBlack;
                    if (dip) Engine.Video.FadeToBlack(1);
                    try
                    {
                        // The volume is zero before Play, so the track is silent until the fade-in
                        // after the seek.
                        Playback.SetVolume(0);
                        Play(target, at);
                        Logger.Info($"Fin del corte «{rp.Name}»: vuelve «{target.DisplayTitle}» en {FormatPosition(at)} "
                                    + $"(interrumpida en {FormatPosition(rp.PositionMs)}, {rp.RewindSeconds} s antes)");
                        int gen = _playGeneration;
                        // Waits until playback reaches one second before the resume point. For
                        // example, at = 90000 waits for 89000, and at = 500 waits for 0. It waits
                        // 5 s at most, since the program stays silent meanwhile.
                        if (await WaitForPlaybackAsync(gen, Math.Max(0, at - 1000), 5000))
                            Logger.Info($"Retomada «{target.DisplayTitle}»: suena en {Playback.GetTimeMs() / 1000.0:0.0} s");
                        // A 160 ms pause follows the wait. Then FadeToBlack is called again while
                        // faded, which lifts the black, and dip is cleared so the finally block
                        // does not repeat it.
                        if (dip) await Task.Delay(160);
                        if (dip && Engine.Video.IsFadedToBlack)
                        {
                            Engine.Video.FadeToBlack(250);
                            dip = false;
                        }
                        // When another play has taken over, only the volume is restored and the
                        // fade-in is skipped.
                        if (gen != _playGeneration) { Playback.SetVolume(_volume); break; } // el audio ya lo tomó otro play()
                        // A failing fade-in is logged and does not stop the method; the volume is
                        // then set directly to _volume.
                        try { await Playback.FadeInAsync(_volume, 1000); }
                        catch (Exception ex) { Logger.Error("Fundido de entrada al volver del corte", ex); }
                        Playback.SetVolume(_volume);
                    }
                    finally
                    {
                        // No dejar el programa tapado a negro ante un fallo.
                        if (dip && Engine.Video.IsFadedToBlack) Engine.Video.FadeToBlack(250);
                    }
                    break;
            }
        }

        /// <summary>La pista que tenía que volver en la lista: por identidad; si la
        /// fila no está más, por archivo (la más cercana a su posición).</summary>
        private PlaylistItem? FindReturnItem(BreakReturnPoint rp)
        {
            // The same row object is returned first. Otherwise the search matches the file path,
            // ignoring case, and takes the row nearest the captured index. For example, index 4
            // with matches at rows 1 and 6 returns row 6. On a tie, the stable OrderBy keeps the
            // earlier row.
            if (rp.Item != null && PlaylistItems.Contains(rp.Item)) return rp.Item;
            if (string.IsNullOrEmpty(rp.FilePath)) return null;
            return PlaylistItems.Select((it, i) => (it, i))
                .Where(x => string.Equals(x.it.FilePath, rp.FilePath, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => Math.Abs(x.i - rp.Index))
                .Select(x => x.it).FirstOrDefault();
        }
    }
}
