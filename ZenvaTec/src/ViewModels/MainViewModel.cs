using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using WpfApp = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfResource = System.Windows.Application;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Services.Streaming;

namespace ZenvaTec.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private bool _breakSuspendedOverlays;
    private UiWatchdog? _uiWatchdog;
    private ZenvaTec.Services.TrackEdges? _edges;
    private DispatcherTimer? _xfTimer;
    private int _xfTriggeredGeneration;
    private readonly DispatcherTimer _uiTimer;
    private readonly DispatcherTimer _vuTimer;
    private ScheduledEvent? _pendingScheduledEvent;
    private CancellationTokenSource? _eventTransitionCts;
    private string? _appliedAudioDevice;
    private string? _appliedCueDevice;
    private CueViewModel? _cue;
    private const long NearEndMs = 10000L;
    private BreakReturnPoint? _breakReturn;
    private DispatcherTimer? _licenseTimer;
    private PlaylistItem? _listStart;
    private const string ListsFile = "listas.json";
    private string? _listsSignature;
    private DispatcherTimer? _liveTimer;
    private DateTime _liveStartedAt;
    private TimeSpan _liveLength;
    private bool _liveOnAir;
    private (BreakReturnPoint Point, DateTime EndsAt, string Name)? _eventReturn;
    private const int PlanNextCount = 20;
    private LoudnessCache? _loudCache;
    private LoudnessScanner? _loudScanner;
    private DispatcherTimer? _loudTimer;
    private LoudnessScanner.Job[] _loudPlan = Array.Empty<LoudnessScanner.Job>();
    private int _loudShownVersion;
    private double _appliedGainDb;
    private string? _appliedGainPath;
    private int _loudShownRows;
    private PlayMode _playMode;
    private PlaylistItem? _cueNext;
    private readonly HashSet<PlaylistItem> _shuffleDone = new();
    private PlaylistItem? _shuffleNext;
    private bool _fadingToNext;
    private const int BlackLevel = 24;
    private FrameBuffer? _programProbe;
    private bool _programHasImage;
    private int _programProbeTick;
    private CancellationTokenSource? _relocateCts;
    private readonly HashSet<string> _announcedMoves = new();
    private string? _operatorNotice;
    private DispatcherTimer? _noticeTimer;
    private const int MaxConsecutiveFailures = 5;
    private int _consecutiveFailures;
    private DispatcherTimer? _mediaRetryTimer;
    private int _playGeneration;
    private bool _isPlayingFiller;
    private PlaylistItem? _resumeAfterFiller;
    private PlaylistItem? _lastLoggedItem;
    private bool _spotFailed;
    private TransmissionLogEntry? _airedEntry;
    private double _airedNominalSeconds;
    private const int SessionSaveEveryTicks = 10;
    private int _sessionTickCounter;
    private DispatcherTimer? _nowPlayingTimer;
    private DispatcherTimer? _specialTimer;
    private DateTime _specialStartedAt;
    private TimeSpan _specialLength;
    private readonly Dictionary<string, string> _lastRandomPick = new();
    private string? _currentTime;
    private string? _currentDate;
    private PlaylistItem? _currentItem;
    private string? _elapsedTime;
    private string? _remainingTime;
    private string? _nowEndsText;
    private double _progressPercent;
    private int _volume;
    private bool _autoMode;
    private bool _isPlaying;
    private string? _playbackStatus;
    private string? _engineStatus;
    private string? _playlistSearch;
    private readonly MeterBallistics _masterMeter = new();
    private MeterReading _vu;
    private DispatcherTimer? _settingsSave;
    private bool _witnessFolderAsked;
    private readonly ConcurrentDictionary<string, ClipSound> _timeVoices = new();
    private PadPlayer.Voice? _timeVoice;
    private WeatherService? _weather;
    private PadPlayer.Voice? _weatherVoice;

    // Reproductores auxiliares, como consola: creables y destruibles en caliente. Cada uno entra
    // propio en el mezclador; el mismo archivo puede sonar en 3 salas y cada una por su salida

    /// <summary>Los auxiliares, en servicio</summary>
    public AuxService Aux { get; private set; } = null!;
    public ObservableCollection<AuxViewModel> AuxPlayers { get; } = new();

    /// <summary>Los reproductores auxiliares, unidos a su servicio y al árbol</summary>
    private void InitAux()
    {
        Aux = new AuxService(Engine, Storage, Metadata, Logger,
            () => Xf.Music, App.AppDataPath);
        Aux.Added += player =>
        {
            AuxPlayers.Add(new AuxViewModel(player, () => Aux.Save(), () => Engine.Audio.IsRunning));
            // Lo que el comunicador contaría si ese reproductor fuera la sala al aire
            player.NowPlaying += (p, song) =>
                Streaming.SendNowPlaying(song, p.Definition.Id);
            player.Notice += ShowOperatorNotice;
        };
        Aux.Removed += player =>
        {
            // Matched by instance, not by name or id.
            var vm = AuxPlayers.FirstOrDefault(a => ReferenceEquals(a.Player, player));
            if (vm != null) AuxPlayers.Remove(vm);
        };
        // El plan no guarda el reproductor entero: si el auxiliar se ha ido, el evento no entra
        Streaming.AuxExists = id => Aux.Find(id) != null;
        ScheduledEvent.AuxName = id => Aux.Find(id)?.Name;
        InputMetersTick += () =>
        {
            foreach (var a in AuxPlayers) a.UpdateMeter();
        };
        _uiTimer.Tick += (_, _) =>
        {
            Aux.Tick();
            foreach (var a in AuxPlayers) a.UpdatePosition();
        };
        // Restore runs last so that players brought back from the saved state raise Added with the
        // handlers already attached, and each one gets its view model and its notice hooks.
        Aux.Restore();
    }

    /// <summary>El auxiliar de ese id (null si no existe)</summary>
    public AuxViewModel? AuxOf(Guid id) =>
        AuxPlayers.FirstOrDefault(a => a.Id == id);

    // ==================================================================
    //  Cortes comerciales
    // ==================================================================

    private void Commercial_BreakDue(object? sender, CommercialBreak cb)
    {
        // The break starts on the UI dispatcher. Nothing awaits that work, so its errors are
        // logged inside.
        System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Con la opción activa, la automatización toma el aire antes de la tanda
                if (Settings.ScheduledEventsTakeAir)
                    Switcher.TakeAutomationToAir($"tanda «{cb.Name}»");
                await StartCommercialBreakAsync(cb);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error iniciando la tanda «{cb.Name}»", ex);
            }
        });
    }

    public Task StartCommercialBreakAsync(CommercialBreak cb)
    {
        // Copia: el servicio muta BreakSpots y los arranques se encolan (evento + programado)
        return StartBreakAsync(
            cb.WithSpots(cb.Name, cb.Spots.ToList()),
            returnPoint: null, fadeOutMs: 1500, commercial: true);
    }

    /// <summary>
    /// Para <b>lo que suene</b> —música o corte anterior, cortando en seco si estorban los 1.5 s de fundido—
    /// y entra el corte, con su vuelta. Lo usan los manuales, los disparados por un evento y los de la
    /// parrilla; los disparados por la playlist llegan después de que ella haya fundido la pista, y llaman
    /// directamente a <see cref="CommercialService.BeginBreak"/>.
    /// </summary>
    private async Task StartBreakAsync(CommercialBreak cb, BreakReturnPoint? returnPoint, int fadeOutMs, bool commercial)
    {
        // An empty break changes nothing: no return point is captured and nothing is stopped.
        if (cb.Spots.Count == 0)
        {
            Logger.Warn($"Corte «{cb.Name}» sin archivos: no entra");
            return;
        }

        // Un corte durante otro corte (evento o parrilla sobre el corte que está sonando, o dos a la vez)
        // se añade al final de la misma tanda y con el mismo orden de sala: la vuelta y la supresión siguen
        // siendo las de antes, y así el programado no machaca lo que está sonando
        if (Commercial.IsInCommercialBreak)
        {
            Commercial.AppendSpots(cb.Spots, cb.Name);
            return;
        }

        // The return point is taken before the fade, while the position still reflects what was on
        // air.
        var rp = returnPoint ?? CaptureReturnPoint(cb.Name, cb.AfterBreak, cb.RewindSeconds);
        _breakReturn = rp;

        // Se marca lo interrumpido para poder volver
        MarkInterrupted(rp);

        // Lo que suena se funde y entra el corte
        if (fadeOutMs > 0 && Playback.IsPlaying)
        {
            // If the fade throws, the player is stopped outright so the break can still start.
            try { await Playback.FadeOutAndStopAsync(fadeOutMs); }
            catch (Exception ex)
            {
                Logger.Error("Error en el fundido de salida del corte, se detiene de inmediato", ex);
                Playback.Stop();
            }
        }

        Commercial.BeginBreak(cb, new PlaybackSnapshot
        {
            PlaylistPath = CurrentPlaylistPath ?? "",
            TrackIndex = rp.Index,
            PositionMs = rp.PositionMs,
            Volume = rp.Volume,
            WasAutoMode = rp.WasAutoMode
        });
        // Solo si es comercial en sentido estricto: playlists e interrupciones conservan los textos del plan
        if (commercial) Graphics.SuspendOverlays();
        // Recorded so that the restore resumes overlays only when this break suspended them.
        _breakSuspendedOverlays = commercial;

        // A break whose spot queue yields nothing returns at once.
        var first = Commercial.GetNextSpot();
        if (first != null)
            PlayCommercialSpot(first);
        else
            await RestoreFromCommercialBreakAsync();
    }

    private void PlayCommercialSpot(CommercialSpot spot)
    {
        Logger.Info(spot.LogType == "Comercial"
            ? $"Spot: [{spot.SpotCode}] {spot.FileName}"
            : $"Corte: {spot.FileName}");
        Commercial.RaiseSpotStarting(spot);
        if (IsMissingLocalFile(spot.FilePath))
        {
            HandleTrackFailure($"«{spot.FileName}» no encontrado ({spot.FilePath})", immediate: true);
            return;
        }
        // Each new play bumps the generation, so the crossfade watcher can fire once for this
        // spot. A missing file leaves it unchanged.
        _playGeneration++;
        if (Playback.Play(spot.FilePath))
            PlaybackStatus = spot.LogType == "Comercial" ? "COMERCIAL" : "CORTE";
        else
            HandleTrackFailure($"el reproductor no pudo abrir «{spot.FileName}»", immediate: false);
    }

    /// <summary>Acaba la tanda y vuelve al punto guardado; sin punto de vuelta, sigue la playlist</summary>
    public async Task RestoreFromCommercialBreakAsync()
    {
        // Returns early outside a break, so a second call, for example from a cancel right after
        // the end, does nothing.
        if (!Commercial.IsInCommercialBreak) return;
        Commercial.EndBreak();

        if (_breakSuspendedOverlays) Graphics.ResumeOverlays();
        _breakSuspendedOverlays = false;
        // The return point is cleared before awaiting the return, so a later break starts without
        // the old one.
        var rp = _breakReturn;
        _breakReturn = null;
        if (rp == null)
        {
            // Without a saved point, playback continues with the next playlist item instead of
            // stopping.
            Logger.Warn("Corte sin punto de vuelta: sigue la playlist");
            PlayNext();
            return;
        }
        await ReturnToAsync(rp);
    }

    /// <summary>Cancela el corte y vuelve a lo que estaba</summary>
    public async void CancelCommercialBreak()
    {
        try
        {
            Playback.Stop();
            await RestoreFromCommercialBreakAsync();
        }
        catch (Exception ex) { Logger.Error("Error cancelando el corte", ex); }
    }

    // ==================================================================
    //  Comunidad y errores: las llamadas al servidor
    // ==================================================================

    /// <summary>La cliente del servidor de la comunidad: licencia, noticias, backup y redifusión</summary>
    public CommunityService? CommunityApi { get; private set; }

    /// <summary>El estado de comunidad, errores y servicio (el de la pestaña Servidor)</summary>
    public CommunityViewModel? Community { get; private set; }

    /// <summary>Informes automáticos de errores al servidor: agrupa los mismos fallos, manda lo nuevo</summary>
    public ErrorReporter? ErrorReports { get; private set; }

    private void StartErrorReports()
    {
        // The server address and the opt-in are read through lambdas on each use, so changes in
        // the settings apply without rebuilding these objects.
        CommunityApi = new CommunityService(() => Settings.LicenseServer, AppVersion, Logger);
        ErrorReports = new ErrorReporter(Logger, CommunityApi,
            () => Settings.SendErrorReports);
    }

    private void StartCommunityPolling()
    {
        // La función del botón y el latido de las noticias las pone CommunityViewModel: aquí no se duplican
        Community = new CommunityViewModel(CommunityApi!, Settings,
            () => Storage.SaveSettings(Settings));
        Community.Start();
        // El vigilante de la pantalla: un cuelgue deja rastro en el registro y avisa al servidor
        _uiWatchdog = new UiWatchdog(Dispatcher.CurrentDispatcher, Logger,
            () => ErrorReports?.SendAsync());
    }

    private void StopCommunity()
    {
        // The watchdog goes first, so it sends nothing while the reporter flushes on close.
        _uiWatchdog?.Dispose();
        Community?.Stop();
        ErrorReports?.FlushOnClose();
    }

    /// <summary>Resumen del equipo y del estado del programa, para adjuntar a un error</summary>
    public string SupportSummary() =>
        $"ZenvaTec {AppVersion} ({License.Edition})\n" +
        $"Windows: {System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim()} " +
        $"({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})\n" +
        $"Equipo: {Hardware.Summary}\n" +
        $"Placas de video: {(Hardware.Gpus.Count > 0 ? string.Join(", ", Hardware.Gpus) : "no detectadas")}\n" +
        $"Codificación por placa: {(Hardware.HardwareEncoders.Count > 0 ? string.Join(", ", Hardware.HardwareEncoders) : "ninguna")}\n" +
        $"Modo de trabajo: {Performance.Current.Name} ({Settings.PerformanceMode})\n" +
        $"Composición: {ComposerStatus}\n" +
        $"Decodificación de video: {(Performance.GpuDecoding ? "con la placa" : "con el procesador")}\n" +
        $"Programa: {Engine.Format}";

    // ==================================================================
    //  Crossfade — dos reproductores, un solo programa
    // ==================================================================

    /// <summary>Lo que silencia cada pista al principio, despachado al reproductor de abajo antes de
    /// abrirla: el cálculo escanea la pista entera y va por el sondeo, nunca en el disparo del reproductor</summary>
    private ZenvaTec.Services.TrackEdges Edges
        => _edges ??= new ZenvaTec.Services.TrackEdges(
            () => FfmpegLocator.Resolve(Settings.FfmpegPath), Logger);

    /// <summary>
    /// The first access creates the defaults and stores them in Settings, so later reads share the
    /// same object.
    /// </summary>
    private CrossfadeSettings Xf => Settings.Crossfade ??= new CrossfadeSettings();

    private void InitCrossfade()
    {
        Playback.LeadSilence = LeadSilenceFor;
    }

    private long LeadSilenceFor(string path)
    {
        var prof = IncomingProfile();
        // No profile, as during filler or with no current item, means no leading trim: 0 ms.
        if (prof == null || !prof.TrimSilence) return 0;
        return Edges.TryGet(path)?.LeadSilenceMs ?? 0;
    }

    /// <summary>Empieza a preparar el crossfade de la pista actual: sus bordes de silencio (sonda en
    /// segundo plano) y cuándo cruzar ya. Se llama al entrar cada pista</summary>
    private void PrepareCrossfade()
    {
        PlanLoudness();
        // With every profile off, the watcher is stopped instead of left ticking idle.
        if (!Xf.AnyActive)
        {
            _xfTimer?.Stop();
            return;
        }
        // Sonda en segundo plano de los bordes de lo que suena y de lo que vendrá después, para que
        // el cruce llegue con los valores ya medidos
        var outProf = OutgoingProfile();
        if (outProf != null && (outProf.TrimSilence || (outProf.Enabled && outProf.MixByLevel)))
            Edges.Prefetch(OutgoingPath()!);
        if (PredictNext() is { } p && p.Profile.TrimSilence)
            Edges.Prefetch(p.Path);
        // El vigilante de cruce: mira la posición del reproductor cada 100 ms
        if (_xfTimer == null)
        {
            // Send priority keeps the 100 ms check ahead of other queued dispatcher work near the
            // cut point.
            _xfTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(100) };
            _xfTimer.Tick += (_, _) => CrossfadeTick();
        }
        _xfTimer.Start();
    }

    /// <summary>El perfil de lo que está en el aire</summary>
    private CrossfadeProfile? OutgoingProfile()
    {
        // Filler has no profile, so it never crossfades.
        if (_isPlayingFiller) return null;
        if (Commercial.IsInCommercialBreak) return Xf.Spot;
        return _currentItem?.EntryKind switch
        {
            PlaylistEntryKind.File => Xf.Music,
            PlaylistEntryKind.RandomFile => Xf.Spot,
            _ => null
        };
    }

    /// <summary>El perfil de la pista que está sonando ahora: lo que arrancó entrando, para el bajón
    /// del principio</summary>
    private CrossfadeProfile? IncomingProfile()
    {
        if (Commercial.IsInCommercialBreak) return Xf.Spot;
        if (_isPlayingFiller || _currentItem == null) return null;
        return _currentItem.EntryKind == PlaylistEntryKind.RandomFile ? Xf.Spot : Xf.Music;
    }

    /// <summary>La ruta de lo que está en el aire — también durante una tanda de crossfade</summary>
    private string? OutgoingPath()
    {
        if (Commercial.IsInCommercialBreak)
        {
            var cb = Commercial.CurrentBreak;
            var ci = Commercial.CurrentSpotIndex;
            // The index can run past the end of the spot list once the last spot is done, and then
            // there is no path.
            return cb != null && ci < cb.Spots.Count ? cb.Spots[ci].FilePath : null;
        }
        return Playback.CurrentFile;
    }

    /// <summary>
    /// Lo que entraría al final de lo que suena, con la misma lógica que PlayNext: en una tanda
    /// de spots, el siguiente spot de la lista; en la playlist, el siguiente según el modo de
    /// reproducción.
    /// </summary>
    private (string Path, CrossfadeProfile Profile, double Duration)? PredictNext()
    {
        // No prediction in manual mode, during filler, or while a scheduled event is waiting,
        // because then the event takes the next slot instead of the playlist.
        if (!_autoMode || _isPlayingFiller || _pendingScheduledEvent != null) return null;
        if (Commercial.IsInCommercialBreak)
        {
            var cb = Commercial.CurrentBreak;
            var ci = Commercial.CurrentSpotIndex + 1;
            if (cb == null || ci >= cb.Spots.Count || IsMissingLocalFile(cb.Spots[ci].FilePath))
                return null;
            return (cb.Spots[ci].FilePath, Xf.Spot, cb.Spots[ci].Duration);
        }
        if (_currentItem == null) return null;
        var nxt = NextInMode(atTrackEnd: true);
        // If the mode would bring back the same item, as with a single-item list, there is nothing
        // to cross into.
        if (nxt == null || ReferenceEquals(nxt, _currentItem)) return null;
        // Only plain local files are crossed into. URLs and missing files play through the normal
        // path.
        if (nxt.EntryKind != PlaylistEntryKind.File ||
            nxt.FilePath.Contains("://") || IsMissingLocalFile(nxt.FilePath)) return null;
        return (nxt.FilePath, Xf.Music, nxt.Duration.TotalSeconds);
    }

    /// <summary>
    /// El vigilante: cuando queden MixSec de la pista que está sonando, lanza la siguiente. Va de
    /// reconocimiento primero, porque el tick corre 10 veces por segundo y el archivo no cambia
    /// entre un tick y el siguiente.
    /// </summary>
    private void CrossfadeTick()
    {
        if (!Xf.AnyActive) { _xfTimer?.Stop(); return; }
        // Una vez por pista: _xfTriggeredGeneration se iguala en el disparo y los ticks que sigan
        // (hasta que llegue el cambio de pista) salen por ahí
        if (_xfTriggeredGeneration == _playGeneration ||
            Playback.GetState() != PlaybackState.Playing) return;
        // Lo que manda en el cruce es el perfil de lo que está sonando
        var outProf = OutgoingProfile();
        if (outProf == null || (!outProf.Enabled && !outProf.TrimSilence)) return;
        var len = Playback.GetLengthMs();
        var now = Playback.GetTimeMs();
        // A length or position of 0 or less means the player does not know them yet.
        if (len <= 0 || now <= 0) return;
        // Cheap early exit: edges and prediction are only worked out in the last 26 s.
        if (len - now > 26000) return; // aún lejos del final
        if (PredictNext() is not { } next) return;
        var (path, incoming, predictedSec) = next;
        var edges = Edges.TryGet(OutgoingPath() ?? "");
        // Cut point without mixing: the end minus trailing silence when trimming is on. Example: a
        // 200000 ms track with 3000 ms of trailing silence gives cut 197000. With MixSec 5 the
        // cross starts at 192000.
        var cut = len - (outProf.TrimSilence && edges != null ? edges.TrailSilenceMs : 0);
        // A track shorter than MinTrackSec is never mixed, whether it is the outgoing or the
        // predicted one, and only its silence is skipped. Example: MinTrackSec 30 rejects a 25 s
        // spot. A predicted duration of 0 counts as unknown and does not block.
        var tooShort = len < outProf.MinTrackSec * 1000 ||
                       (predictedSec > 0 && predictedSec < outProf.MinTrackSec);
        var mix = outProf.Enabled && !tooShort;
        var cutAt = mix
            ? (outProf is { MixByLevel: true } && edges?.DropBeforeEndMs(outProf.LevelDb - (float)CurrentTrackGainDb) is { } drop
                ? len - drop
                : cut - (long)(outProf.MixSec * 1000.0))
            : cut;
        // Demasiado cerca del final para cruzar
        if (cutAt >= len - 150) return;
        if (now < cutAt) return;
        // The generation is recorded before advancing, so any tick that arrives while the next
        // item starts leaves at the first check. The new track's generation differs, so it can
        // trigger again.
        _xfTriggeredGeneration = _playGeneration;
        // Without mixing both fades are 0, so the jump at the trailing silence is a hard cut.
        var fadeOutMs = mix ? (int)(outProf.FadeOutSec * 1000) : 0;
        var fadeInMs = mix ? (int)(incoming.FadeInSec * 1000) : 0;
        Logger.Info(mix
            ? $"Crossfade: «{System.IO.Path.GetFileName(OutgoingPath()!)}» → «{System.IO.Path.GetFileName(path)}» a {(len - now) / 1000.0:0.0} s del final"
            : $"Silencio final saltado: {(len - now) / 1000.0:0.0} s de «{System.IO.Path.GetFileName(OutgoingPath()!)}»");
        // Armed before AdvanceAfterTrack so the play that it starts picks up the fades. If the
        // next item did not use them, DisarmCrossfade reports it below.
        if (mix) Playback.ArmCrossfade(fadeOutMs, fadeInMs);
        // Se marca el elemento de la playlist como emitido igual que en PlayNext; en una tanda de
        // spots no hay nada que marcar
        if (_currentItem != null && !Commercial.IsInCommercialBreak && !_isPlayingFiller)
            _currentItem.Status = PlaylistItemStatus.Played;
        AdvanceAfterTrack();
        // Si lo que trajo el modo no es un archivo normal, el cruce no se hace y la pista
        // anterior sigue hasta el final
        if (Playback.DisarmCrossfade())
            Logger.Warn("Crossfade: lo que siguió no era un archivo; la pista anterior sigue hasta el final");
    }

    public ZenvaTec.Services.LoggingService Logger { get; }
    public ZenvaTec.Services.StorageService Storage { get; }
    public TransmissionLogService TransmissionLog { get; }
    public MixEngine Engine { get; }
    public OutputManager Outputs { get; }
    public RecordingService Recording { get; }
    public MetadataService Metadata { get; }
    public PlaybackService Playback { get; }
    // La parrilla son pestañas: En el aire y On Queue son la playlist de ahora y la de después, con su árbol
    // debajo y su propia reproducción; cualquier otra lista (In the box sobre todo) es añadible, renombrable
    // y borrable. Todo apunta a la del aire para el código de antes.
    public PlaylistTabsViewModel Lists { get; }
    /// <summary>
    /// Always the on-air tab's service; other tabs are reached through Lists.
    /// </summary>
    public PlaylistService Playlist => Lists.OnAir.Service;

    // ── Programar + Cortes comerciales ─────────────────────────────
    public ZenvaTec.Services.SchedulerService Scheduler { get; }
    public ZenvaTec.Services.CommercialService Commercial { get; }

    public ZenvaTec.Services.GraphicsService Graphics { get; }
    public ZenvaTec.Services.TitleTemplateService TitleTemplates { get; }

    /// <summary>Los títulos de vMix: entran y salen al aire y el texto se cambia aparte</summary>
    public ZenvaTec.Services.VmixService Vmix { get; }

    public ZenvaTec.Services.Streaming.StreamHub Streaming { get; }

    public ZenvaTec.Models.AppSettings Settings { get; private set; } = new();

    public ObservableCollection<PlaylistItem> PlaylistItems => Playlist.Items;
    public ObservableCollection<ScheduledEvent> Events => Scheduler.Events;
    public ObservableCollection<ScheduledCommercial> CommercialBreaks => Commercial.ScheduledBreaks;
    public ObservableCollection<string> LogEntries { get; } = new();

    public SwitcherViewModel Switcher { get; }

    /// <summary>Aplica la configuración del bajón a la señal en tiempo real. Barato (unas pocas
    /// multiplicaciones por muestra): se llama al cerrar las Preferencias, sin caché que refrescar</summary>
    public void ApplyDuck()
    {
        var mix = Engine.Audio;
        // The attenuation in dB becomes a linear gain, clamped to 0–60 dB. Example: DuckDb 12
        // gives 10^(-0.6) ≈ 0.251.
        mix.DuckGain = (float)Math.Pow(10, -Math.Clamp(Settings.DuckDb, 0, 60) / 20.0);
        mix.DuckAttackMs = Math.Clamp(Settings.DuckAttackMs, 5, 5000);
        mix.DuckHoldMs = Math.Clamp(Settings.DuckHoldMs, 0, 5000);
        mix.DuckReleaseMs = Math.Clamp(Settings.DuckReleaseMs, 20, 10000);
        // The threshold is clamped to -70..-10 dB and made linear. Example: -40 dB gives 0.01.
        mix.TalkThreshold =
            (float)Math.Pow(10, Math.Clamp(Settings.DuckThresholdDb, -70, -10) / 20.0);
    }

    /// <summary>La red de seguridad: avisa si queda sin sonar la banda o el audio del cuadro</summary>
    public SilenceWatch Silence { get; }

    /// <summary>Captura lo que sale de la sala al aire, para diagnosticar fallos de audio</summary>
    public WitnessRecorder Witness { get; }

    public PadsViewModel Pads { get; }
}
