using ZenvaTec.Engine;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// La resolución del programa es una sola; ninguna salida abre a una mayor.
/// El manager guarda las salidas activas con su resolución y las ajusta al formato del motor.
/// </summary>
public sealed class OutputManager
{
    private readonly MixEngine _engine;
    private readonly LoggingService _logger;
    private readonly Dictionary<string, VideoFormat> _active = new();

    public OutputManager(MixEngine engine, LoggingService logger)
    {
        _engine = engine;
        _logger = logger;
    }

    /// <summary>Formato que eligió el usuario; con el perfil «Saver» la tasa se limita a 30 fps.</summary>
    public static VideoFormat ProgramFormat(AppSettings s)
    {
        // Example: a 60 fps setting under Saver becomes 30. This depends on Performance.Apply
        // having already set Current.
        var fps = Performance.Current == PerformanceProfile.Saver
            ? Math.Min(30, s.ProgramFps)
            : s.ProgramFps;
        return ParseResolution(s.ProgramResolution, fps);
    }

    public event EventHandler? Changed;

    /// <summary>Salidas activas y su resolución, para mostrarlas en la tirita del estado.</summary>
    public IReadOnlyDictionary<string, VideoFormat> Active => _active;

    /// <summary>Devuelve el formato con el que puede abrir la salida: la resolución y la tasa del programa,
    /// nunca una mayor.</summary>
    public VideoFormat Require(string output, VideoFormat wanted)
    {
        var fit = Fit(wanted);
        // Requiring an already active output replaces its entry, so Count is unchanged.
        _active[output] = fit;
        _logger.Info($"Salida «{output}» activa a {fit.Width}x{fit.Height}");
        Changed?.Invoke(this, EventArgs.Empty);
        return fit;
    }

    public void Release(string output)
    {
        // Unknown outputs raise no event and leave any pending change in place.
        if (!_active.Remove(output)) return;
        _logger.Info($"Salida «{output}» apagada");
        // Un cambio de resolución pedido con salidas abiertas se aplica apenas la última se cierra.
        if (_active.Count == 0 && _pending is not null)
        {
            // _pending is cleared first so the call applies immediately. That call raises Changed
            // itself, hence the early return.
            var p = _pending;
            _pending = null;
            SetProgramFormat(p);
            return;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private VideoFormat? _pending;

    /// <summary>
    /// Cambia la resolución del programa en medio, sin reiniciar. Con salidas abiertas se difiere hasta
    /// que se apague la última.
    /// </summary>
    public bool SetProgramFormat(VideoFormat format)
    {
        // Asking for the current format cancels any deferred change.
        if (format == _engine.Format) { _pending = null; return true; }
        if (_active.Count > 0)
        {
            // Only the latest deferred request is kept. False tells the caller the change was
            // postponed.
            _pending = format;
            _logger.Info($"Resolución del programa {format.Height}p: se aplica al apagar las salidas");
            return false;
        }
        _engine.SetFormat(format);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// La resolución efectiva: la pedida si es igual o menor a la del programa, si no la del programa. La
    /// tasa tiene el mismo tope.
    /// </summary>
    public VideoFormat Fit(VideoFormat wanted)
    {
        var p = _engine.Format;
        // Only height is compared. Example: program 1280x720@30, wanted 1920x1080@60 gives
        // 1280x720@30, and wanted 854x480@60 gives 854x480@30.
        var fps = Math.Min(wanted.Fps, p.Fps);
        return wanted.Height <= p.Height ? new VideoFormat(wanted.Width, wanted.Height, fps)
                                         : new VideoFormat(p.Width, p.Height, fps);
    }

    /// <summary>Si una resolución cabe dentro del programa: alto menor o igual.</summary>
    public static bool FitsIn(string resolution, VideoFormat program)
    {
        var wanted = ParseResolution(resolution);
        return wanted.Height <= program.Height;
    }

    /// <summary>El texto corto de la tirita del estado.</summary>
    public string Summary
    {
        get
        {
            var main = $"{_engine.Format.Height}p";
            return _active.Count == 0 ? $"{main} (sin salidas)" : $"{main} · {string.Join(", ", _active.Keys)}";
        }
    }

    /// <summary>
    /// Matching is by substring. Anything unrecognised, including null or empty, falls back to
    /// 1280x720.
    /// </summary>
    public static VideoFormat ParseResolution(string text, int fps = 30) => (text ?? string.Empty) switch
    {
        var s when s.Contains("1080") => new VideoFormat(1920, 1080, fps),
        var s when s.Contains("480") => new VideoFormat(854, 480, fps),
        _ => new VideoFormat(1280, 720, fps)
    };

    /// <summary>Resoluciones del programa que ofrece el diálogo — ninguna menor a 480p.</summary>
    public static readonly string[] Resolutions = { "1080p", "720p", "480p" };
}
