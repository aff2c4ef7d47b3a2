using LoggingService = ZenvaTec.Services.LoggingService;
using UpdateInfo = Velopack.UpdateInfo;
using UpdateManager = Velopack.UpdateManager;
using VelopackAsset = Velopack.VelopackAsset;
using Timer = System.Threading.Timer;

namespace ZenvaTec.Services;

/// <summary>
/// Actualización automática de ZenvaTec (Velopack, feed estático en el servidor).
///
/// Cada copia consulta el feed cada seis horas. Si hay versión nueva, la baja en
/// segundo plano y la instala al cerrarse; "Actualizar ahora" en el aviso cierra
/// y reinicia al instante.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Dónde están los releases.</summary>
    public const string FeedUrl = "https://updates.example/descargas/stable/";

    private readonly LoggingService _logger;
    private readonly UpdateManager? _manager;
    private Timer? _timer;
    private int _busy;

    public UpdateService(LoggingService logger)
    {
        _logger = logger;
        try
        {
            // Feed HTTP estático.
            _manager = new UpdateManager(new Velopack.Sources.SimpleWebSource(FeedUrl));
            // When the app is not running from a Velopack install, the manager is dropped, and
            // every public method then returns early on the null check.
            if (!_manager.IsInstalled) _manager = null;
        }
        catch (Exception ex)
        {
            // Si no se puede preparar, la app corre igual sin actualizarse.
            _logger.Info($"Actualizaciones: no disponibles ({ex.Message})");
        }
    }

    /// <summary>Release ya bajado y dejado listo para aplicar al salir
    /// (null si no hay nada pendiente).</summary>
    public VelopackAsset? Pending { get; private set; }

    /// <summary>Se dispara cuando un release nuevo quedó listo para aplicar;
    /// la ventana principal muestra el aviso.</summary>
    public event Action? Ready;

    public void Start()
    {
        // Without a manager no timer is created, so no checks ever run.
        if (_manager == null) return;
        // Un minuto después del arranque (no estorbamos la carga) y luego
        // cada seis horas.
        _timer = new Timer(
            _ => _ = CheckAsync(),
            null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromHours(6));
    }

    /// <summary>
    /// Consulta el feed; si la versión es nueva, la baja y deja lista la
    /// instalación para el cierre.
    /// </summary>
    private async Task CheckAsync()
    {
        // Once a release is pending, later ticks skip the feed entirely, so a downloaded release
        // is never replaced before it is applied.
        if (_manager == null || Pending != null) return; // ya tengo una a punto
        // Guards against two checks at once if a download outlasts the timer period; the one that
        // finds 1 already stored leaves.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        UpdateInfo? info;

        try
        {
            info = await _manager.CheckForUpdatesAsync();
            // No newer release on the feed; the finally block still clears the busy flag.
            if (info == null) return;

            _logger.Info($"Actualizaciones: bajando la versión {info.TargetFullRelease.Version}");
            await _manager.DownloadUpdatesAsync(info);
            // Pending is set only after the download finishes, so the apply methods never see a
            // half-downloaded release.
            Pending = info.TargetFullRelease;
            _logger.Info($"Actualizaciones: la versión {Pending.Version} se instala al cerrar ZenvaTec");
            // Raised on a background thread, not the WPF UI thread, so handlers that touch the
            // window must dispatch.
            Ready?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Info($"Actualizaciones: no se pudo buscar ({ex.Message})");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Aplica el release pendiente y reinicia. Lo llama la ventana
    /// principal desde el aviso.</summary>
    public void ApplyNowAndRestart()
    {
        if (_manager == null || Pending == null) return;
        _logger.Info($"Actualizaciones: se instala la versión {Pending.Version} ahora y se reinicia ZenvaTec");
        // Has no effect on a check already in progress.
        _timer?.Dispose(); // no arranca una consulta a mitad de la instalación
        _manager.ApplyUpdatesAndRestart(Pending);
    }

    /// <summary>
    /// Al cerrarse ZenvaTec: dispara el aplicador de Velopack, que espera a
    /// que ZenvaTec termine y recién entonces reemplaza los archivos
    /// (silencioso, sin reabrir nada).
    /// </summary>
    public void ApplyOnExit()
    {
        if (_manager == null || Pending == null) return;
        try
        {
            _timer?.Dispose();
            // Silent and without restart, so nothing opens after the user closes the app.
            _manager.WaitExitThenApplyUpdates(Pending, silent: true, restart: false);
        }
        catch (Exception ex)
        {
            _logger.Info($"Actualizaciones: no se pudo dejar lista la instalación ({ex.Message})");
        }
    }
}
