using System.Diagnostics;
using System.Windows.Threading;

namespace ZenvaTec.Services;

/// <summary>
/// Vigilante de la ventana: una hebra aparte le pide un latido al hilo de la interfaz cada
/// segundo. Si el latido no llega en <see cref="HangAfter"/>, el cuelgue queda en el registro y
/// se manda el informe de errores; cuando la ventana vuelve, se anota cuánto duró.
/// </summary>
public sealed class UiWatchdog : IDisposable
{
    private static readonly TimeSpan Beat = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan HangAfter = TimeSpan.FromSeconds(10);

    private readonly Dispatcher _dispatcher;
    private readonly LoggingService _logger;
    private readonly Func<Task?> _report;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _stop = new(false);
    private readonly Stopwatch _sinceBeat = Stopwatch.StartNew();
    private readonly object _sync = new();

    public UiWatchdog(Dispatcher dispatcher, LoggingService logger, Func<Task?> report)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _report = report;
        _thread = new Thread(Loop) { IsBackground = true, Name = "Vigilante de la ventana" };
        _thread.Start();
    }

    private void Loop()
    {
        bool hung = false;
        DateTime hungSince = default;
        while (!_stop.Wait(Beat))
        {
            // El latido: el hilo de la interfaz reinicia la cuenta cuando llega a atenderlo.
            try { _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { lock (_sync) _sinceBeat.Restart(); })); }
            catch { return; }

            TimeSpan silent;
            lock (_sync) silent = _sinceBeat.Elapsed;
            if (!hung && silent >= HangAfter)
            {
                hung = true;
                hungSince = DateTime.Now - silent;
                _logger.Error($"La ventana no responde desde las {hungSince:HH:mm:ss} ({silent.TotalSeconds:0} s sin atender)");
                try { _report(); }
                catch (Exception ex) { _logger.Warn("Vigilante: no se pudo mandar el informe (" + ex.Message + ")"); }
            }
            else if (hung && silent < HangAfter)
            {
                hung = false;
                _logger.Warn($"La ventana volvió a responder tras {(DateTime.Now - hungSince).TotalSeconds:0} s colgada");
            }
        }
    }

    public void Dispose()
    {
        _stop.Set();
    }
}
