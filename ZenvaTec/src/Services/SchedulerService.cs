using System.Collections.ObjectModel;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// La programación: los eventos guardados en events.json y el reloj que los dispara. Cada
/// segundo mira qué evento activo tiene hoy (por día de la semana, o su fecha si no se repite)
/// una de sus horas recién cumplida, y lo dispara una sola vez por hora.
/// </summary>
public sealed class SchedulerService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    /// <summary>Una hora cumplida hace más que esto ya no se dispara (la app estaba cerrada o trabada).</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromMinutes(1);

    private readonly StorageService _storage;
    private readonly LoggingService _logger;
    /// <summary>Los eventos se revisan y se disparan en el hilo que creó el servicio (el de la ventana).</summary>
    private readonly SynchronizationContext? _ui;
    private Timer? _timer;
    private int _checking;

    public SchedulerService(StorageService storage, LoggingService logger)
    {
        _storage = storage;
        _logger = logger;
        _ui = SynchronizationContext.Current;
        foreach (var ev in storage.LoadEvents()) Events.Add(ev);
    }

    public ObservableCollection<ScheduledEvent> Events { get; } = new();

    /// <summary>Llegó la hora de un evento.</summary>
    public event EventHandler<ScheduledEvent>? EventTriggered;

    public void AddEvent(ScheduledEvent ev)
    {
        Events.Add(ev);
        _logger.Info($"Evento agregado: «{ev.Name}» ({ev.TriggerTimeDisplay} · {ev.DaysDisplay})");
        SaveEvents();
    }

    public void UpdateEvent(ScheduledEvent ev)
    {
        // El editor cambia el mismo objeto; si no estaba en la lista, entra.
        if (!Events.Contains(ev)) Events.Add(ev);
        _logger.Info($"Evento modificado: «{ev.Name}»");
        SaveEvents();
    }

    public void RemoveEvent(ScheduledEvent ev)
    {
        if (!Events.Remove(ev)) return;
        _logger.Info($"Evento eliminado: «{ev.Name}»");
        SaveEvents();
    }

    public void SaveEvents() => _storage.SaveEvents(Events.ToList());

    public void Start()
    {
        _timer ??= new Timer(_ =>
        {
            // Un turno a la vez: si el anterior sigue, este se salta.
            if (Interlocked.Exchange(ref _checking, 1) == 1) return;
            if (_ui != null) _ui.Post(_ => Run(), null);
            else Run();
        }, null, Tick, Tick);
        _logger.Info($"Programación iniciada: {Events.Count} eventos");
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Run()
    {
        try { Check(DateTime.Now); }
        catch (Exception ex) { _logger.Error("Programación: error al revisar los eventos", ex); }
        finally { Volatile.Write(ref _checking, 0); }
    }

    private void Check(DateTime now)
    {
        var due = new List<ScheduledEvent>();
        foreach (var ev in Events.ToList())
        {
            if (!ev.IsEnabled) continue;
            bool today = ev.IsRecurring
                ? ev.Days.Contains(now.DayOfWeek)
                : ev.SpecificDate?.Date == now.Date;
            if (!today) continue;
            // La última hora ya cumplida de hoy; solo esa, y solo si no se disparó.
            DateTime? slot = null;
            foreach (var t in ev.TimesOfDay())
            {
                var at = now.Date + t;
                if (at <= now) slot = at;
            }
            if (slot is not { } s || now - s > Grace) continue;
            if (ev.LastExecuted is { } last && last >= s) continue;
            ev.LastExecuted = now;
            due.Add(ev);
        }
        if (due.Count == 0) return;
        // Se guarda antes de disparar: si la app se cierra, la hora no se repite al volver.
        SaveEvents();
        foreach (var ev in due)
        {
            _logger.Info($"Evento programado: «{ev.Name}» ({ev.TriggerTimeDisplay})");
            EventTriggered?.Invoke(this, ev);
        }
    }
}
