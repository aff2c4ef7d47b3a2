using LibVLCSharp.Shared;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Un reproductor AUX: su propia lista, tocada como una cartuchera por su entrada AUX del motor
/// (con su ruta: aire, una salida propia, streaming o cue). Cada pista arranca sola al terminar la
/// anterior; con Loop se repite la pista, con Shuffle va al azar sin repetir en la vuelta y con
/// Crossfade funde con la siguiente según el perfil de música.
/// </summary>
public sealed class AuxPlayer : IDisposable
{
    /// <summary>Cada cuánto se mira si llegó la hora del crossfade.</summary>
    private const int WatchMs = 100;

    private readonly MixEngine _engine;
    private readonly LoggingService _log;
    private readonly Func<CrossfadeProfile> _music;
    private readonly VlcInputSource _input;
    /// <summary>Los avisos del reproductor se atienden en el hilo que creó el AUX (el de la ventana).</summary>
    private readonly SynchronizationContext? _ui;
    private readonly Timer _watch;
    /// <summary>Lo que ya sonó en esta vuelta del Shuffle.</summary>
    private readonly HashSet<PlaylistItem> _round = [];
    /// <summary>Lo que ya salió de cada carpeta al azar, para no repetir hasta agotarla.</summary>
    private readonly Dictionary<string, List<string>> _randomPlayed = new(StringComparer.OrdinalIgnoreCase);
    private int _index = -1;
    /// <summary>Sube con cada pista que arranca: un aviso de una pista vieja no mueve la nueva.</summary>
    private int _generation;
    private int _crossedGeneration = -1;
    private DateTime? _streamEnd;
    private CancellationTokenSource? _fade;
    private bool _disposed;

    public AuxPlayer(AuxDefinition definition, MixEngine engine, PlaylistService list, LoggingService log, Func<CrossfadeProfile> music)
    {
        Definition = definition;
        List = list;
        _engine = engine;
        _log = log;
        _music = music;
        _ui = SynchronizationContext.Current;

        var input = new InputDefinition
        {
            Id = definition.Id,
            Name = definition.Name,
            Loop = false,
        };
        _input = engine.AddAux(input, definition.Target, string.IsNullOrEmpty(definition.DeviceId) ? null : definition.DeviceId);
        ApplyInput();
        _input.PlayerEndReached += (_, _) => OnUi(gen => TrackEnded(gen));
        _input.PlayerError += (_, _) => OnUi(gen => TrackFailed(gen));
        _watch = new Timer(_ => { if (State == AuxPlayState.Playing) OnUi(_ => WatchTick()); }, null, WatchMs, WatchMs);
    }

    public AuxDefinition Definition { get; }
    public PlaylistService List { get; }
    public string Name => Definition.Name;

    /// <summary>La entrada AUX del motor.</summary>
    public InputSource Input => _input;

    /// <summary>La ruta de salida del AUX.</summary>
    public AuxRoute Route => _input.Aux;

    public AuxPlayState State { get; private set; } = AuxPlayState.Stopped;

    /// <summary>La fila que suena (o pausada), o null.</summary>
    public PlaylistItem? Current { get; private set; }

    /// <summary>A dónde sale, con el nombre del operador.</summary>
    public string TargetText => Definition.Target switch
    {
        AuxTarget.Air => "Aire",
        AuxTarget.Output => string.IsNullOrEmpty(Definition.DeviceName) ? "Salida" : Definition.DeviceName,
        AuxTarget.Streaming => "Streaming",
        AuxTarget.Cue => "Cue",
        _ => Definition.Target.ToString(),
    };

    /// <summary>Una sola vez: lo que se hace cuando termine la pista que suena, en lugar de seguir.</summary>
    public Action? AfterTrack { get; set; }

    public event Action? Changed;

    /// <summary>Arrancó una pista: «Artista - Título».</summary>
    public event Action<AuxPlayer, string>? NowPlaying;

    /// <summary>Un aviso para el operador.</summary>
    public event Action<string>? Notice;

    // ---- transporte ----

    public void Play()
    {
        if (State == AuxPlayState.Paused) { Resume(); return; }
        if (State == AuxPlayState.Playing) return;
        // Parado: la pista donde quedó, o la que toca si no quedó ninguna.
        var index = _index >= 0 && _index < List.Items.Count ? _index : NextIndex(-1);
        if (index < 0) { Notice?.Invoke($"«{Name}»: la lista está vacía"); return; }
        PlayAt(index);
    }

    public void Pause()
    {
        if (State == AuxPlayState.Paused) { Resume(); return; }
        if (State != AuxPlayState.Playing) return;
        CancelFade();
        _input.CutTail();
        if (_input.Player.CanPause) _input.Player.SetPause(true);
        State = AuxPlayState.Paused;
        Changed?.Invoke();
    }

    private void Resume()
    {
        _input.Player.SetPause(false);
        State = AuxPlayState.Playing;
        Route.SetActive(true);
        Changed?.Invoke();
    }

    public void Next()
    {
        var next = NextIndex(_index);
        if (next < 0) { _ = StopAsync(0); return; }
        Start(next, 0, crossfade: State == AuxPlayState.Playing && Definition.Crossfade);
    }

    public void PlayAt(int index) => Start(index, 0, crossfade: State == AuxPlayState.Playing && Definition.Crossfade);

    /// <summary>Desde la primera (o la primera al azar): la vuelta y la posición se reinician.</summary>
    public void PlayFromStart()
    {
        _round.Clear();
        var index = NextIndex(-1);
        if (index < 0) { Notice?.Invoke($"«{Name}»: la lista está vacía"); return; }
        Start(index, 0, crossfade: false);
    }

    /// <summary>Detiene el AUX; con <paramref name="fadeMs"/> baja primero el volumen en ese tiempo.</summary>
    public async Task StopAsync(int fadeMs)
    {
        CancelFade();
        if (fadeMs > 0 && State == AuxPlayState.Playing)
        {
            var cts = _fade = new CancellationTokenSource();
            var from = _input.Fader;
            var steps = Math.Max(1, fadeMs / 20);
            try
            {
                for (int i = 1; i <= steps; i++)
                {
                    await Task.Delay(fadeMs / steps, cts.Token);
                    _input.Fader = from * (1f - (float)i / steps);
                }
            }
            catch (OperationCanceledException) { return; }
        }
        _generation++;
        _streamEnd = null;
        try { _input.CutTail(); _input.Player.Stop(); }
        catch (Exception ex) { _log.Debug($"AUX «{Name}»: Stop ({ex.Message})"); }
        _input.Audio.Flush();
        _input.Fader = 1f;
        Route.SetActive(false);
        if (Current != null && Current.Status == PlaylistItemStatus.Playing) Current.Status = PlaylistItemStatus.Interrupted;
        Current = null;
        State = AuxPlayState.Stopped;
        Changed?.Invoke();
    }

    /// <summary>La lista cambió entera: se empieza de nuevo por arriba.</summary>
    public void ResetPosition()
    {
        _index = -1;
        _round.Clear();
        Definition.Index = -1;
        Definition.File = "";
        Definition.PositionMs = 0;
        Changed?.Invoke();
    }

    /// <summary>Una vuelta nueva del Shuffle.</summary>
    public void ResetRound() => _round.Clear();

    /// <summary>Al abrir la app: vuelve a la pista donde quedó y, si estaba sonando, sigue desde ahí.</summary>
    public void ResumeSession()
    {
        var items = List.Items;
        int index = Definition.Index;
        // Si la lista cambió de lugar, la pista se busca por su archivo.
        if (Definition.File.Length > 0 && (index < 0 || index >= items.Count
            || !string.Equals(items[index].FilePath, Definition.File, StringComparison.OrdinalIgnoreCase)))
        {
            var found = items.FirstOrDefault(i => string.Equals(i.FilePath, Definition.File, StringComparison.OrdinalIgnoreCase));
            index = found != null ? items.IndexOf(found) : -1;
        }
        _index = index >= 0 && index < items.Count ? index : -1;
        if (Definition.WasPlaying && _index >= 0)
        {
            _log.Info($"AUX «{Name}»: sigue donde quedó ({items[_index].DisplayTitle})");
            Start(_index, Definition.PositionMs, crossfade: false);
        }
        Changed?.Invoke();
    }

    /// <summary>Anota en la definición dónde está, para seguir al volver a abrir. Si lo cerró el
    /// operador, no vuelve a sonar solo.</summary>
    public void SaveSession(bool operatorClosed)
    {
        Definition.Index = _index;
        Definition.File = _index >= 0 && _index < List.Items.Count ? List.Items[_index].FilePath : "";
        Definition.PositionMs = State != AuxPlayState.Stopped ? _input.Position.TimeMs : 0;
        Definition.WasPlaying = !operatorClosed && State == AuxPlayState.Playing;
    }

    /// <summary>Pasa a la entrada del motor el volumen, el mute, el ducking y el nombre.</summary>
    public void ApplyLevel()
    {
        ApplyInput();
        Changed?.Invoke();
    }

    private void ApplyInput()
    {
        var d = _input.Definition;
        d.Name = Definition.Name;
        d.GainDb = Definition.GainDb;
        d.Muted = Definition.Muted;
        d.DucksMusic = Definition.Ducking;
    }

    public void SetTarget(AuxTarget target, string deviceId, string deviceName)
    {
        Definition.Target = target;
        Definition.DeviceId = deviceId;
        Definition.DeviceName = deviceName;
        Route.SetTarget(target, string.IsNullOrEmpty(deviceId) ? null : deviceId);
        _log.Info($"AUX «{Name}» → {TargetText}");
        Changed?.Invoke();
    }

    // ---- la lista ----

    /// <summary>La que sigue a <paramref name="after"/>: la siguiente, o una al azar de la vuelta; -1 si no hay.</summary>
    private int NextIndex(int after)
    {
        var items = List.Items;
        if (items.Count == 0) return -1;
        if (Definition.Shuffle)
        {
            _round.RemoveWhere(i => !items.Contains(i));
            var left = items.Where(i => !_round.Contains(i) && !i.IsSkipped).ToList();
            if (left.Count == 0) return -1;
            return items.IndexOf(left[Random.Shared.Next(left.Count)]);
        }
        for (int i = after + 1; i < items.Count; i++)
            if (!items[i].IsSkipped) return i;
        return -1;
    }

    private void Start(int index, long startMs, bool crossfade)
    {
        if (_disposed || index < 0 || index >= List.Items.Count) return;
        CancelFade();
        _input.Fader = 1f;
        var item = List.Items[index];
        if (Current != null && !ReferenceEquals(Current, item) && Current.Status == PlaylistItemStatus.Playing)
            Current.Status = PlaylistItemStatus.Played;
        _index = index;
        _round.Add(item);
        _streamEnd = null;

        string path;
        switch (item.EntryKind)
        {
            case PlaylistEntryKind.File:
                path = item.FilePath;
                break;
            case PlaylistEntryKind.Stream:
                path = item.FilePath;
                // Una emisora suena lo que dice su fila: hasta la hora, o por su duración.
                if (item.Until is { } until)
                {
                    var end = DateTime.Today + until;
                    _streamEnd = end <= DateTime.Now ? end.AddDays(1) : end;
                }
                else if (item.Duration > TimeSpan.Zero) _streamEnd = DateTime.Now + item.Duration;
                crossfade = false;
                break;
            case PlaylistEntryKind.RandomFile:
            {
                if (!_randomPlayed.TryGetValue(item.Folder, out var played))
                    _randomPlayed[item.Folder] = played = [];
                var pick = RandomFolder.Pick(item.Folder, played);
                if (pick is not { } p)
                {
                    Skip(item, "la carpeta no existe o no tiene audio ni video");
                    return;
                }
                path = p.File;
                break;
            }
            case PlaylistEntryKind.StopCommand:
                item.Status = PlaylistItemStatus.Played;
                _ = StopAsync(0);
                return;
            default:
                Skip(item, "ese tipo de fila no se reproduce en un AUX");
                return;
        }

        bool isUri = path.Contains("://");
        if (!isUri && !File.Exists(path))
        {
            Skip(item, "no se encontró el archivo");
            return;
        }

        try
        {
            var media = new Media(_engine.Vlc, path, isUri ? FromType.FromLocation : FromType.FromPath);
            media.AddOption(isUri ? ":network-caching=" + Math.Max(EngineTuning.NetworkCachingMs, 1500) : ":file-caching=" + EngineTuning.FileCachingMs);
            media.AddOption(":no-video");
            if (startMs > 0) media.AddOption(":start-time=" + (startMs / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture));
            _generation++;
            Route.SetActive(true);
            var xf = _music();
            if (crossfade && !isUri)
                _input.OpenAndPlayCrossfade(media, (int)(xf.FadeOutSec * 1000), (int)(xf.FadeInSec * 1000));
            else
                _input.OpenAndPlay(media);
        }
        catch (Exception ex)
        {
            _log.Error($"AUX «{Name}»: no se pudo reproducir «{item.DisplayTitle}»", ex);
            Skip(item, ex.Message);
            return;
        }

        Current = item;
        item.Status = PlaylistItemStatus.Playing;
        State = AuxPlayState.Playing;
        _log.Info($"AUX «{Name}»: {item.DisplayTitle}");
        var song = string.IsNullOrWhiteSpace(item.Artist) ? item.DisplayTitle : item.Artist + " - " + item.DisplayTitle;
        if (item.EntryKind == PlaylistEntryKind.RandomFile) song = Path.GetFileNameWithoutExtension(path);
        NowPlaying?.Invoke(this, song);
        Changed?.Invoke();
    }

    /// <summary>Una fila que no puede sonar: se avisa y se sigue con la próxima.</summary>
    private void Skip(PlaylistItem item, string why)
    {
        item.Status = PlaylistItemStatus.Error;
        Notice?.Invoke($"«{Name}»: «{item.DisplayTitle}» no suena ({why}); se salta");
        _log.Warn($"AUX «{Name}»: «{item.DisplayTitle}» no suena ({why})");
        var next = NextIndex(_index);
        if (next >= 0 && !ReferenceEquals(List.Items[next], item)) Start(next, 0, crossfade: false);
        else _ = StopAsync(0);
    }

    /// <summary>Terminó la pista: lo que espera el evento, la misma otra vez (Loop), la siguiente o Stop.</summary>
    private void TrackEnded(int generation)
    {
        if (generation != _generation || State != AuxPlayState.Playing) return;
        if (AfterTrack is { } after)
        {
            AfterTrack = null;
            if (Current != null) Current.Status = PlaylistItemStatus.Played;
            after();
            return;
        }
        if (Definition.Loop && _index >= 0 && _index < List.Items.Count)
        {
            Start(_index, 0, crossfade: false);
            return;
        }
        var next = NextIndex(_index);
        if (next >= 0) Start(next, 0, crossfade: false);
        else
        {
            if (Current != null) Current.Status = PlaylistItemStatus.Played;
            _ = StopAsync(0);
            _log.Info($"AUX «{Name}»: fin de la lista");
        }
    }

    private void TrackFailed(int generation)
    {
        if (generation != _generation || Current is not { } item) return;
        Skip(item, "el reproductor no pudo abrirlo");
    }

    /// <summary>El crossfade antes del final y el fin de las emisoras con hora o duración.</summary>
    private void WatchTick()
    {
        if (State != AuxPlayState.Playing) return;
        if (_streamEnd is { } end && DateTime.Now >= end)
        {
            _streamEnd = null;
            TrackEnded(_generation);
            return;
        }
        if (!Definition.Crossfade || Definition.Loop || AfterTrack != null || _crossedGeneration == _generation) return;
        var pos = _input.Position;
        if (!pos.HasTimeline) return;
        var xf = _music();
        var mixMs = (long)(Math.Max(xf.MixSec, xf.FadeOutSec) * 1000);
        if (mixMs <= 0 || pos.LengthMs - pos.TimeMs > mixMs) return;
        // Las pistas más cortas que el mínimo del perfil no se mezclan.
        if (pos.LengthMs < xf.MinTrackSec * 1000) return;
        var next = NextIndex(_index);
        if (next < 0) return;
        _crossedGeneration = _generation;
        Start(next, 0, crossfade: true);
    }

    private void CancelFade()
    {
        _fade?.Cancel();
        _fade = null;
    }

    /// <summary>Pasa al hilo de la ventana con la pista de ese momento.</summary>
    private void OnUi(Action<int> action)
    {
        int generation = _generation;
        if (_ui != null) _ui.Post(_ => { if (!_disposed) action(generation); }, null);
        else ThreadPool.QueueUserWorkItem(_ => { lock (_watch) if (!_disposed) action(generation); });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _watch.Dispose();
        CancelFade();
        _engine.RemoveInput(_input);
    }
}
