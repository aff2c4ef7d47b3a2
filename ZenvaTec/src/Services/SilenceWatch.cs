using System.Diagnostics;
using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Services;

/// <summary>
/// Vigilante de aire muerto: mientras corresponde vigilar (la automatización suena al aire),
/// lee el nivel del programa y, si sigue en silencio <see cref="LimitSeconds"/> segundos, lo
/// avisa una vez por cada silencio.
/// </summary>
public sealed class SilenceWatch
{
    /// <summary>Por debajo de esto (RMS del programa, -50 dBFS) se cuenta como silencio.</summary>
    private const float SilentRms = 0.00316f;
    private const int TickMs = 250;

    private readonly AudioMixer _audio;
    private readonly Func<bool> _shouldWatch;
    /// <summary>El aviso llega por el hilo que creó el vigilante (el de la ventana).</summary>
    private readonly SynchronizationContext? _ui;
    private readonly Stopwatch _silentFor = new();
    private Timer? _timer;
    private bool _fired;

    public SilenceWatch(AudioMixer audio, Func<bool> shouldWatch)
    {
        _audio = audio;
        _shouldWatch = shouldWatch;
        _ui = SynchronizationContext.Current;
    }

    /// <summary>Tras cuántos segundos de silencio se avisa; 0 = nunca.</summary>
    public int LimitSeconds { get; set; }

    /// <summary>Está vigilando ahora.</summary>
    public bool Watching { get; private set; }

    /// <summary>Cuántos segundos lleva en silencio el programa mientras se vigila.</summary>
    public int SilentSeconds { get; private set; }

    /// <summary>Silencio al aire por <see cref="LimitSeconds"/>; lleva los segundos que lleva callado.</summary>
    public event Action<int>? SilenceDetected;

    public void Start() => _timer ??= new Timer(_ => Tick(), null, TickMs, TickMs);

    private void Tick()
    {
        bool watch;
        try { watch = LimitSeconds > 0 && _shouldWatch(); }
        catch { watch = false; }
        var levels = _audio.TakeProgramLevels();
        Watching = watch;
        if (!watch)
        {
            Reset();
            return;
        }
        if (Math.Max(levels.RmsLeft, levels.RmsRight) >= SilentRms)
        {
            Reset();
            return;
        }
        if (!_silentFor.IsRunning) _silentFor.Start();
        SilentSeconds = (int)(_silentFor.ElapsedMilliseconds / 1000);
        if (_fired || _silentFor.ElapsedMilliseconds < LimitSeconds * 1000L) return;
        // Una vez por silencio: vuelve a avisar solo después de que algo suene.
        _fired = true;
        int seconds = SilentSeconds;
        if (_ui != null) _ui.Post(_ => SilenceDetected?.Invoke(seconds), null);
        else SilenceDetected?.Invoke(seconds);
    }

    private void Reset()
    {
        _silentFor.Reset();
        SilentSeconds = 0;
        _fired = false;
    }
}
