using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services.Licensing;

namespace ZenvaTec.Services.Streaming;

/// <summary>
/// Lo que gobierna las transmisiones: el catálogo de perfiles, su ciclo de vida y lo de
/// «reanudar solo» — lo que alcanzó a estar al aire cuando el programa se cerró sin que la
/// operadora lo apagara se enciende otra vez al abrir.
/// </summary>
public sealed class StreamHub : IDisposable
{
    private readonly MixEngine _engine;
    private readonly OutputManager _outputs;
    private readonly StorageService _storage;
    private readonly LoggingService _logger;
    private readonly Func<AppSettings> _settings;
    private readonly string _hlsRoot;
    private readonly DispatcherTimer _tick;
    private readonly Dictionary<Guid, ProfileRunner> _runners = [];
    /// <summary>
    /// Keyed by aux id. Guid.Empty stands for the booth, which is a profile with SourceAuxId null.
    /// </summary>
    private readonly Dictionary<Guid, string> _lastSong = [];
    private readonly Dictionary<int, HlsServer> _hlsServers = [];

    /// <summary>¿Sigue existiendo la fuente auxiliar elegida? Lo sabe App, que es quien tiene el sistema de audio.</summary>
    public Func<Guid, bool> AuxExists { get; set; } = _ => true;

    /// <summary>
    /// Qué se puede activar según el plan. Por omisión, sin topes de perfiles ni de destinos y con
    /// salida NDI.
    /// </summary>
    public Func<Entitlements> Limits { get; set; } = () => Entitlements.Free with
    {
        MaxStreamProfiles = 0, MaxDestinationsPerProfile = 0, NdiOutput = true
    };

    public StreamHub(MixEngine engine, OutputManager outputs, StorageService storage,
                     LoggingService logger, Func<AppSettings> settings, string appDataPath)
    {
        _engine = engine;
        _outputs = outputs;
        _storage = storage;
        _logger = logger;
        _settings = settings;
        _hlsRoot = Path.Combine(appDataPath, "hls");

        Profiles = new(storage.LoadStreamProfiles());

        // Runs only while some profile is on air: Start starts it, and Stop stops it when the last
        // runner leaves.
        _tick = new() { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) =>
        {
            foreach (var runner in _runners.Values) runner.Tick();
            // Raise every second while on air, so relay states and queues refresh in the UI.
            if (_runners.Count > 0) Raise();
        };
    }

    public ObservableCollection<StreamProfile> Profiles { get; }

    /// <summary>El estado global cambió: perfil encendido/apagado, destino que cayó o revivió.</summary>
    public event EventHandler? StatusChanged;

    public bool IsStreaming => _runners.Count > 0;

    /// <summary>
    /// La canción al aire, para las radios (Icecast y Shoutcast).
    /// <para>
    /// Por fuente: cada emisora cuelga de UNA, y una canción de la CABINA no le llega a la radio
    /// de una AUX (ni al revés).
    /// </para>
    /// </summary>
    public void SendNowPlaying(string song, Guid? auxId = null)
    {
        if (string.IsNullOrWhiteSpace(song)) return;
        // Stored even with nothing on air, so a destination that goes live later still gets the
        // title.
        _lastSong[auxId ?? Guid.Empty] = song;

        // A null auxId matches only profiles with no aux source, which are the booth profiles.
        foreach (var runner in _runners.Values.Where(r => r.Profile.SourceAuxId == auxId))
            foreach (var relay in runner.Relays)
                if (relay.Destination.IsRadio && relay.Destination.Enabled)
                    SendTitle(relay.Destination, song);
    }

    private void SendTitle(StreamDestination d, string song)
    {
        if (d.Kind == "SHOUTCAST") ShoutcastSource.SendMetadataAsync(d, song, _logger);
        else IcecastMetadata.SendAsync(d, song, _logger);
    }

    /// <summary>
    /// Un destino toma el aire: se le manda la metadata de la canción — sin esto, recién al
    /// próximo cambio de track, y el player de la radio anuncia «- Sin título» o «- Live Stream»
    /// hasta entonces.
    /// <para>
    /// 1,5 s después, no de una vez: el flujo está arrancando todavía, y un título que entra antes
    /// de los primeros bytes de audio se puede perder.
    /// </para>
    /// </summary>
    private void OnDestinationLive(StreamProfile p, StreamDestination d)
    {
        if (d.IsRadio &&
            _lastSong.TryGetValue(p.SourceAuxId ?? Guid.Empty, out var song))
            _ = Task.Delay(1500).ContinueWith(_ => SendTitle(d, song));
    }

    public StreamHealth Health
    {
        get
        {
            if (_runners.Count == 0) return StreamHealth.Off;
            var destinations = _runners.Values.SelectMany(r => r.Relays).ToList();
            // Partial if any encoder fails, NDI has a problem, or any destination is not Live.
            bool ok = _runners.Values.All(r => r.EncoderOk && !r.NdiProblem)
                      && destinations.All(r => r.State == RelayState.Live);
            return ok ? StreamHealth.Live : StreamHealth.Partial;
        }
    }

    public (int live, int total) RelayCount()
    {
        var all = _runners.Values.SelectMany(r => r.Relays).ToList();
        return (all.Count(r => r.State == RelayState.Live), all.Count);
    }

    public ProfileRunner? RunnerOf(StreamProfile p) => _runners.GetValueOrDefault(p.Id);

    public bool IsRunning(StreamProfile p) => _runners.ContainsKey(p.Id);

    /// <summary>null si arrancó; si no, el porqué en una línea que entiende la operadora.</summary>
    public string? Start(StreamProfile p)
    {
        // Already running counts as success and changes nothing.
        if (IsRunning(p)) return null;

        // Solo los destinos que prendió: apagarlos es deshacer un destino sin borrarlo.
        var active = p.Destinations.Where(d => d.Enabled).ToList();
        if (active.Count == 0)
            return $"El perfil «{p.Name}» no tiene destinos encendidos.";

        var plan = Limits();
        // A limit of zero means no limit. The default Limits sets both to zero.
        if (plan.MaxStreamProfiles > 0 && _runners.Count >= plan.MaxStreamProfiles)
            return "En ZenvaTec Free se transmite con un perfil a la vez. Con Pro, varios a la vez.";
        if (plan.MaxDestinationsPerProfile > 0 && active.Count > plan.MaxDestinationsPerProfile)
            return $"En ZenvaTec Free cada perfil va a un destino. «{p.Name}» tiene {active.Count} encendidos: apaga los demás o activa Pro.";
        // Only profiles made entirely of NDI destinations are refused here. Mixed profiles start,
        // and the runner gets plan.NdiOutput.
        if (!plan.NdiOutput && active.All(d => d.IsNdi))
            return $"La salida NDI es de ZenvaTec Pro: «{p.Name}» solo tiene destinos NDI.";

        // El flujo que va a mandar el perfil DEBE existir AHORA: que una AUX o una entrada se
        // hayan borrado entre que se eligió el perfil y se le dio ▶.
        if (p.IsPassthrough && !_engine.Inputs.Any(i => i.Id == p.SourceInputId))
            return $"«{p.Name}» retransmite la entrada «{p.SourceInputName}», que ya no existe: edita el perfil y elige otra.";
        if (p.IsRadio && p.SourceAuxId is { } auxId && !AuxExists(auxId))
            return $"«{p.Name}» toma el audio de «{p.SourceAuxName}», que ya no existe: edita el perfil y elige otra fuente.";
        if (p.IsPassthrough && active.All(d => d.IsNdi))
            return $"«{p.Name}» retransmite una entrada tal cual: NDI manda el programa, agrega otro destino.";

        // ¿Se puede usar cada destino encendido? Solo se revisan los encendidos.
        var unusable = active.Select(d => (Dest: d, Why: StreamArgs.Problem(d))).FirstOrDefault(x => x.Why != null);
        if (unusable.Why != null)
            return $"«{unusable.Dest.Name}»: {unusable.Why}.";

        var settings = _settings();
        var encoder = VideoEncoders.Resolve(p.Encoder, settings.DetectedEncoders);
        // Solo audio o retransmisión: el ffmpeg configurado; si hay que codificar video, el que
        // sirve para el codificador elegido.
        string ffmpeg = p.AudioOnly || p.IsPassthrough
            ? FfmpegLocator.Resolve(settings.FfmpegPath)
            : FfmpegLocator.ForEncoder(settings, encoder);
        var runner = new ProfileRunner(p, _engine, _outputs, ffmpeg, _hlsRoot, encoder, _logger, plan.NdiOutput);
        runner.Changed += Raise;
        runner.DestinationLive += d => OnDestinationLive(p, d);
        // Registered before SyncHlsServers so that its HLS relays get a server.
        _runners[p.Id] = runner;
        runner.Start();

        SyncHlsServers();

        // Saved at once, so an unexpected exit from here on resumes this profile at the next open.
        p.WasRunning = true;
        Save();
        if (!_tick.IsEnabled) _tick.Start();
        Raise();
        return null;
    }

    /// <summary>
    /// Apagar a mano marca WasRunning=false: así un cierre normal no lo reanuda (el operador
    /// apagó todo a propósito), y un corte por error sí — el flag queda en true.
    /// <para>Los caminos que no son decisión de la operadora usan <c>operatorStopped: false</c>:
    /// así no desordenan lo que queda para reanudar.</para>
    /// </summary>
    public void Stop(StreamProfile p, bool operatorStopped = true)
    {
        // Not running: nothing happens, and WasRunning is left as it is.
        if (!_runners.Remove(p.Id, out var runner)) return;
        runner.Stop();
        SyncHlsServers();
        // Only an operator stop clears WasRunning and saves. Other stops keep the profile queued
        // for resume.
        if (operatorStopped) { p.WasRunning = false; Save(); }
        if (_runners.Count == 0) _tick.Stop();
        Raise();
    }

    /// <summary>▶: si algo transmite, todo se apaga; si no, arrancan todos los perfiles con destinos.</summary>
    public string? ToggleAll()
    {
        if (IsStreaming)
        {
            foreach (var p in Profiles.Where(IsRunning).ToList()) Stop(p);
            return null;
        }

        var toArm = Profiles.Where(p => p.Destinations.Any(d => d.Enabled)).ToList();
        if (toArm.Count == 0) return "No hay perfiles con destinos. Configúralos en el espacio Streaming.";

        var errors = toArm.Select(Start).Where(e => e != null).ToList();
        // Returns errors only when every profile failed. If any started, the result is null.
        return errors.Count == toArm.Count ? string.Join("\n", errors) : null;
    }

    /// <summary>Al abrir ZenvaTec: los perfiles que tienen el encendido automático prendido.</summary>
    public void StartAutoStartProfiles()
    {
        // Already-running profiles are skipped, for example ones resumed first. Start would return
        // null for them anyway.
        foreach (var p in Profiles.Where(p => p.AutoStart && !IsRunning(p)).ToList())
        {
            _logger.Info($"Streaming: «{p.Name}» se enciende al abrir ZenvaTec");
            var error = Start(p);
            if (error != null) _logger.Error($"Streaming: no se pudo encender «{p.Name}» al abrir: {error}");
        }
    }

    /// <summary>Al abrir ZenvaTec de nuevo: reanuda lo que estaba vivo cuando se cerró el programa.</summary>
    public void ResumeAfterRestart()
    {
        // A profile that fails to start keeps WasRunning true, because Start returns before
        // setting it. So it is tried again at the next open.
        foreach (var p in Profiles.Where(p => p.WasRunning).ToList())
        {
            _logger.Info($"Recuperación: el perfil «{p.Name}» estaba transmitiendo, se reanuda");
            var error = Start(p);
            if (error != null) _logger.Error($"Recuperación: no se pudo reanudar «{p.Name}»: {error}");
        }
    }

    /// <summary>Cierre del programa. Con <paramref name="operatorClosed"/> el cierre es de la operadora: el marcado se limpia y no se reanuda; sin él es un cierre desatendido (reinicio por actualización), WasRunning sigue true y al abrir se retoman solos.</summary>
    public void Shutdown(bool operatorClosed)
    {
        // With operatorClosed false, WasRunning stays true, and ResumeAfterRestart picks the
        // profile up again.
        foreach (var p in Profiles.Where(IsRunning).ToList()) Stop(p, operatorStopped: operatorClosed);
        foreach (var s in _hlsServers.Values) s.Dispose();
        _hlsServers.Clear();
    }

    /// <summary>Aplica los cambios de un destino: rearma solo su relevo.</summary>
    public void ApplyDestination(StreamProfile p, StreamDestination d)
    {
        if (RunnerOf(p) is { } runner)
        {
            // The relay always stops first. It restarts only if enabled and usable, so a disabled
            // or broken destination just goes off air. When the profile is not running, the change
            // is only saved.
            runner.StopRelay(d.Id);
            if (d.Enabled && StreamArgs.Problem(d) == null) runner.StartRelay(d);
            SyncHlsServers();
        }

        Save();
        Raise();
    }

    public void Save() => _storage.SaveStreamProfiles(Profiles);

    /// <summary>
    /// Un servidor por puerto HLS entre todos: si un perfil se apaga o se le quita un destino,
    /// el puerto se libera solo si nadie más lo está sirviendo.
    /// </summary>
    private void SyncHlsServers()
    {
        // A set of ports, so destinations that share a port share one server.
        var needed = _runners.Values.SelectMany(r => r.Relays)
            .Where(r => r.Destination.Kind == "HLS")
            .Select(r => r.Destination.Port).ToHashSet();

        // ToList because entries are removed during the loop.
        foreach (var port in _hlsServers.Keys.Where(p => !needed.Contains(p)).ToList())
        {
            _hlsServers[port].Dispose();
            _hlsServers.Remove(port);
        }

        foreach (var port in needed.Where(p => !_hlsServers.ContainsKey(p)))
        {
            try
            {
                var server = new HlsServer(port, _hlsRoot, _logger);
                server.Start();
                _hlsServers[port] = server;
            }
            catch (Exception ex)
            {
                // A port that failed to open is not recorded, so the next sync tries it again.
                _logger.Error($"HLS: no se pudo abrir el puerto {port} (¿lo usa otro programa?)", ex);
            }
        }
    }

    private void Raise()
    {
        var d = Application.Current?.Dispatcher;
        // Without a running Application there is no dispatcher, and no event is raised.
        if (d == null) return;
        if (d.CheckAccess()) StatusChanged?.Invoke(this, EventArgs.Empty);
        else d.BeginInvoke(() => StatusChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Dispose counts as an unattended close: WasRunning stays true, so the profiles resume at the
    /// next open.
    /// </summary>
    public void Dispose() => Shutdown(false);
}
