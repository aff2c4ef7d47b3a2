/*
 * Runs one streaming profile. A single encoder, or a PassthroughSource copy, feeds a StreamBus;
 * each enabled destination gets a DestinationRelay reading the bus, and NDI destinations get their
 * own NdiOutput. Direct radio profiles have no bus or encoder: each relay reads PCM from the
 * chosen AUX or from the program audio. Start creates the bus, then the relays. Each new relay
 * calls EnsureEncoder, and removing the last relay stops the encoder and releases the reserved
 * output format. Encoder failures relaunch at once after a format change, or after five seconds
 * otherwise, and _wanted stops every launch and retry once Stop runs.
 */
using ZenvaTec.Engine;
using ZenvaTec.Engine.Output;
using ZenvaTec.Models;

namespace ZenvaTec.Services.Streaming;

//Un solo codificador del programa hacia el bus y, por encima, un FFmpeg sin recodificar por destino.
public sealed class ProfileRunner(StreamProfile profile, MixEngine engine, OutputManager outputs,
                                  string ffmpegPath, string hlsRoot, string videoEncoder, LoggingService logger,
                                  bool ndiAllowed) : IDisposable
{
    /// <summary>
    /// Used both in log lines and as the key for outputs.Require and outputs.Release.
    /// </summary>
    private readonly string _outputLabel = $"Streaming «{profile.Name}»";
    /// <summary>
    /// Every access locks this list itself, and loops work on copies taken under the lock.
    /// </summary>
    private readonly List<DestinationRelay> _relays = [];
    private readonly Dictionary<Guid, NdiOutput> _ndi = [];

    private FfmpegOutput? _encoder;
    private PassthroughSource? _passthrough;
    private StreamBus? _bus;
    private VideoFormat? _format;
    /// <summary>
    /// Non-null while a retry is pending; EnsureEncoder then doesn't start a second encoder.
    /// </summary>
    private Timer? _encoderRetry;
    private static readonly TimeSpan EncoderRetry = TimeSpan.FromSeconds(5);
    private volatile bool _wanted;
    /// <summary>
    /// Baseline for Tick: the frame count and time at the previous call.
    /// </summary>
    private long _lastFramesSent;
    private DateTime _lastTick = DateTime.UtcNow;

    public StreamProfile Profile { get; } = profile;

    public event Action? Changed;
    public event Action<StreamDestination>? DestinationLive;

    public IReadOnlyList<DestinationRelay> Relays => _relays;
    /// <summary>
    /// Direct radio counts as running as soon as any relay exists; passthrough asks the copy
    /// process; other profiles ask the encoder.
    /// </summary>
    public bool EncoderRunning => DirectRadio ? HasDirectRelays : Profile.IsPassthrough ? _passthrough?.IsRunning == true : _encoder?.IsRunning == true;
    public bool DirectRadio => Profile.IsRadio && !Profile.IsPassthrough;
    private bool HasDirectRelays { get { lock (_relays) return _relays.Count > 0; } }
    /// <summary>
    /// The copy's own problem wins; with no copy running, a passthrough profile whose input is gone
    /// reports a fixed message.
    /// </summary>
    public string? PassthroughProblem => _passthrough?.Problem ?? (Profile.IsPassthrough && SourceInput() is null ? "La entrada de este perfil ya no existe: elige otra." : null);
    public string? PassthroughCodecs => _passthrough?.Codecs;
    public NdiOutput? NdiOf(Guid destinationId) { lock (_ndi) return _ndi.GetValueOrDefault(destinationId); }
    public bool NdiProblem { get { lock (_ndi) return _ndi.Values.Any(n => n.State is NdiState.NoRuntime or NdiState.Failed); } }
    /// <summary>
    /// Counts relays only, so a profile with nothing but NDI outputs needs no encoder.
    /// </summary>
    public bool NeedsEncoder { get { lock (_relays) return _relays.Count > 0; } }
    public bool EncoderOk => !NeedsEncoder || EncoderRunning;
    public string VideoEncoder => videoEncoder;
    public double EncodedFps { get; private set; }
    public long DroppedFrames => _encoder?.FramesDropped ?? 0;

    public static string Slug(StreamProfile p)
    {
        // "Mi Canal 1" gives "mi-canal-1", and "Señal" gives "se-al". Runs of dashes are not
        // merged, and a name with no ASCII letters or digits falls back to the first 8 hex digits
        // of the Id.
        var slug = new string(p.Name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return slug.Length > 0 ? slug : p.Id.ToString("N")[..8];
    }

    public void Start()
    {
        _wanted = true;
        // The bus must exist before the relays, which read its OutPort; it stays until Stop
        // disposes it.
        if (!DirectRadio && _bus is null) _bus = new StreamBus(m => logger.Warn($"{_outputLabel}: {m}"));
        // NDI destinations are routed to StartNdi inside StartRelay.
        foreach (var destination in Profile.Destinations.Where(d => d.Enabled)) StartRelay(destination);
        int ndi;
        lock (_ndi) ndi = _ndi.Count;
        logger.Info($"Streaming: perfil «{Profile.Name}» en marcha ({(NeedsEncoder
            ? Profile.Summary + (DirectRadio ? ", un FFmpeg por destino, sin bus" : Profile.AudioOnly || Profile.IsPassthrough ? "" : ", codifica " + VideoEncoders.DisplayName(videoEncoder)) + $") hacia {_relays.Count} destino(s)"
            : "sin codificar: solo NDI)")}" + (ndi > 0 ? $" y {ndi} salida(s) NDI" : ""));
    }

    //al encender un destino: arranca el codificador o la copia tal cual si aún no corren
    private void EnsureEncoder()
    {
        if (DirectRadio) return;
        if (Profile.IsPassthrough) { StartPassthrough(); return; }
        // Skipped when stopped, when an encoder already exists, or when a retry is already
        // scheduled.
        if (!_wanted || _encoder is not null || _encoderRetry is not null) return;
        // Only video profiles reserve an output format under the label; with _format null,
        // LaunchEncoder uses engine.Format.
        _format = Profile.AudioOnly ? null : outputs.Require(_outputLabel, OutputManager.ParseResolution(Profile.Resolution, Profile.Fps));
        LaunchEncoder();
    }

    //la fuente de la radio directa: el AUX elegido o, sin él, el programa
    private Engine.Audio.IPcmTap RadioSource()
    {
        // With no AUX chosen, the program audio is used.
        if (Profile.SourceAuxId is not { } id) return engine.Audio;
        var aux = engine.Find(id)?.Aux;
        if (aux is not null) return aux;
        logger.Warn($"{_outputLabel}: el AUX «{Profile.SourceAuxName}» ya no existe; no sale nada");
        // A missing AUX gives a silent source, so the relay still starts and nothing is sent.
        return NoAudio.Instance;
    }

    //fuente muda para cuando el AUX elegido ya no existe
    private sealed class NoAudio : Engine.Audio.IPcmTap
    {
        public static readonly NoAudio Instance = new();
        /// <summary>
        /// Subscriptions are ignored, so Mixed never fires.
        /// </summary>
        public event Action<float[], int, int>? Mixed { add { } remove { } }
    }

    private Engine.Inputs.InputDefinition? SourceInput()
    {
        // Without a SourceInputId, nothing matches and null is returned.
        var input = engine.Inputs.FirstOrDefault(i => Profile.SourceInputId is { } id && i.Id == id);
        return input?.Definition;
    }

    private void StartPassthrough()
    {
        if (!_wanted || _passthrough is not null) return;
        var input = SourceInput();
        if (input is null)
        {
            logger.Warn($"{_outputLabel}: la entrada «{Profile.SourceInputName}» ya no existe; no sale");
            return;
        }
        // The bus exists here because passthrough profiles are never direct radio, so Start
        // created it.
        _passthrough = new PassthroughSource(input, engine.ResolveStream, ffmpegPath, _bus!.IngestPort, Profile.AudioKbps,
                                             () => Profile.Destinations, logger, _outputLabel);
        _passthrough.Changed += () => Changed?.Invoke();
        _passthrough.Start();
    }

    private void StopEncoder()
    {
        // Only one of the copy or the encoder is in use for a profile, and both are cleared here.
        _passthrough?.Stop();
        _passthrough = null;
        _encoderRetry?.Dispose();
        _encoderRetry = null;
        var encoder = _encoder;
        _encoder = null;
        // Dispose runs on a pool thread so StopEncoder returns without waiting for it.
        if (encoder is not null) ThreadPool.QueueUserWorkItem(_ => encoder.Dispose());
        outputs.Release(_outputLabel);
    }

    private void LaunchEncoder()
    {
        _encoderRetry?.Dispose();
        _encoderRetry = null;
        // A retry timer may fire after Stop or after the last relay was removed.
        if (!_wanted || !NeedsEncoder) return;
        try
        {
            _encoder = Profile.AudioOnly
                ? new FfmpegOutput(engine, ffmpegPath, StreamArgs.AudioEncoder(Profile, _bus!.IngestPort), _outputLabel, false)
                : new FfmpegOutput(engine, ffmpegPath, StreamArgs.Encoder(Profile, (_format ?? engine.Format), engine.Format, _bus!.IngestPort, videoEncoder), _outputLabel, true);
            _encoder.Failed += OnEncoderFailed;
            _encoder.Start();
        }
        catch (Exception ex)
        {
            logger.Error($"{_outputLabel}: no se pudo iniciar el codificador (¿está FFmpeg instalado?)", ex);
            _encoder = null;
            // A throw from construction or Start is retried like a runtime failure.
            RetryEncoder();
        }
        Changed?.Invoke();
    }

    //un cambio de formato relanza al momento; cualquier otro fallo reintenta a los pocos segundos
    private void OnEncoderFailed(FfmpegOutput output, string reason)
    {
        // Failures from an encoder that was already replaced or stopped are ignored.
        if (output != _encoder) return;
        _encoder = null;
        ThreadPool.QueueUserWorkItem(_ => output.Dispose());
        if (!_wanted || !NeedsEncoder) return;
        if (output.StoppedForFormatChange) LaunchEncoder(); else { logger.Warn($"{_outputLabel}: el codificador se detuvo ({reason}). Reintento en {EncoderRetry.TotalSeconds:0} s."); RetryEncoder(); }
        Changed?.Invoke();
    }

    private void RetryEncoder()
    {
        _encoderRetry?.Dispose();
        // One-shot timer; LaunchEncoder disposes it when it fires.
        _encoderRetry = new Timer(_ => LaunchEncoder(), null, EncoderRetry, Timeout.InfiniteTimeSpan);
    }

    public void StartRelay(StreamDestination d)
    {
        if (!_wanted) return;
        // NDI sends the program, so a passthrough profile skips it and only logs.
        if (d.IsNdi && Profile.IsPassthrough) { logger.Info($"Streaming: «{d.Name}» (NDI) manda el programa; en un perfil tal cual no sale"); return; }
        if (d.IsNdi) { StartNdi(d); return; }

        // One HLS folder per profile under hlsRoot, named by Slug, for example "mi-canal-1".
        var hlsDir = Path.Combine(hlsRoot, Slug(Profile));
        DestinationRelay relay;
        lock (_relays)
        {
            // A destination that already has a relay is ignored, so repeated StartRelay calls do
            // nothing.
            if (_relays.Any(r => r.Destination.Id == d.Id)) return;
            //radio directa: cada destino lee la fuente del perfil, sin bus ni codificador
            relay = DirectRadio ? new DestinationRelay(d, ffmpegPath, Profile, RadioSource(), hlsDir, logger)
                                : new DestinationRelay(d, ffmpegPath, _bus!.OutPort, hlsDir, logger, Profile.IsRadio);
            _relays.Add(relay);
        }
        relay.Changed += () => Changed?.Invoke();
        relay.WentLive += r => DestinationLive?.Invoke(r.Destination);
        // Called for every relay; it starts the encoder or copy only for the first one.
        EnsureEncoder();
        relay.Start();
        Changed?.Invoke();
    }

    private void StartNdi(StreamDestination d)
    {
        if (!ndiAllowed) { logger.Info($"Streaming: «{d.Name}» (NDI) es de ZenvaTec Pro; en Free no sale"); return; }
        NdiOutput ndi;
        lock (_ndi)
        {
            // A destination that already has an NDI output is ignored.
            if (_ndi.ContainsKey(d.Id)) return;
            ndi = new NdiOutput(engine, d.NdiName);
            _ndi[d.Id] = ndi;
        }
        ndi.Changed += () => Changed?.Invoke();
        ndi.Start();
        logger.Info($"Streaming: salida NDI «{ndi.SourceName}» encendida ({d.Name})");
        Changed?.Invoke();
    }

    /// <summary>
    /// True only when the id was an NDI output, so StopRelay doesn't go on to look for a relay.
    /// </summary>
    private bool StopNdi(Guid destinationId)
    {
        NdiOutput? ndi;
        lock (_ndi) { if (!_ndi.Remove(destinationId, out ndi)) return false; }
        ndi.Stop();
        Changed?.Invoke();
        return true;
    }

    public void StopRelay(Guid destinationId)
    {
        if (StopNdi(destinationId)) return;
        DestinationRelay? relay;
        bool last;
        lock (_relays)
        {
            relay = _relays.FirstOrDefault(r => r.Destination.Id == destinationId);
            if (relay is null) return;
            _relays.Remove(relay);
            // Computed inside the lock so the decision to stop the encoder matches the list it was
            // taken from.
            last = _relays.Count == 0;
        }
        relay.Stop();
        // NDI outputs never keep the encoder alive; it stops when the last relay goes.
        if (last) StopEncoder();
        Changed?.Invoke();
    }

    /// <summary>Calcula los fotogramas por segundo codificados y revisa si algún destino se ha quedado clavado.</summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;
        var framesSent = _encoder?.FramesSent ?? 0;
        var dt = (now - _lastTick).TotalSeconds;
        // For example, 150 frames over 5 s gives 30 fps. When the count falls, as with a new
        // encoder or none at all, the rate shows 0 for that tick.
        EncodedFps = dt > 0 && framesSent >= _lastFramesSent ? (framesSent - _lastFramesSent) / dt : 0;
        _lastFramesSent = framesSent;
        _lastTick = now;

        List<DestinationRelay> snapshot;
        // CheckStalled runs on a copy, outside the lock.
        lock (_relays) snapshot = [.. _relays];
        foreach (var relay in snapshot) relay.CheckStalled();
    }

    public void Stop()
    {
        // Cleared first so failure handlers and timers that fire during shutdown do nothing.
        _wanted = false;
        _encoderRetry?.Dispose();
        _encoderRetry = null;
        List<DestinationRelay> relays;
        lock (_relays) { relays = [.. _relays]; _relays.Clear(); }
        foreach (var relay in relays) relay.Stop();
        List<NdiOutput> ndis;
        lock (_ndi) { ndis = [.. _ndi.Values]; _ndi.Clear(); }
        foreach (var ndi in ndis) ndi.Stop();
        var encoder = _encoder;
        _encoder = null;
        // Unlike StopEncoder, this disposes the encoder on the calling thread.
        encoder?.Dispose();
        _passthrough?.Stop();
        _passthrough = null;
        _bus?.Dispose();
        _bus = null;
        // Releases the output format that EnsureEncoder may have reserved.
        outputs.Release(_outputLabel);
        logger.Info($"Streaming: perfil «{Profile.Name}» detenido");
        Changed?.Invoke();
    }

    public void Dispose() => Stop();
}
