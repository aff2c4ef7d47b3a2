using Microsoft.EntityFrameworkCore;
using ZenvaTec.Data;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Registro de emisión: cada elemento que sale al aire queda en la tabla TransmissionLogs de la
/// base. Se anota al empezar y se completa al terminar. Una falla de la base se registra en el
/// log y no llega a quien emite.
/// </summary>
public sealed class TransmissionLogService
{
    private readonly LoggingService _logger;
    private readonly object _sync = new();

    public TransmissionLogService(LoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>Anota un elemento nuevo; la base le da su Id.</summary>
    public void Log(TransmissionLogEntry entry)
    {
        try
        {
            lock (_sync)
            {
                using var db = AppDbContext.Create();
                db.TransmissionLogs.Add(entry);
                db.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("No se pudo anotar en el registro de emisión: " + entry.ItemName, ex);
        }
    }

    /// <summary>Reescribe un elemento ya anotado (al terminar, con lo que duró y su estado).</summary>
    public void Update(TransmissionLogEntry entry)
    {
        try
        {
            lock (_sync)
            {
                using var db = AppDbContext.Create();
                db.TransmissionLogs.Update(entry);
                db.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("No se pudo completar el registro de emisión: " + entry.ItemName, ex);
        }
    }

    /// <summary>Lo emitido entre <paramref name="from"/> y <paramref name="to"/> (ambos incluidos),
    /// lo más reciente primero y hasta <paramref name="maxRows"/> filas.</summary>
    public List<TransmissionLogEntry> Query(DateTime from, DateTime to, int maxRows)
    {
        try
        {
            lock (_sync)
            {
                using var db = AppDbContext.Create();
                return db.TransmissionLogs.AsNoTracking()
                    .Where(e => e.Timestamp >= from && e.Timestamp <= to)
                    .OrderByDescending(e => e.Timestamp)
                    .Take(maxRows)
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("No se pudo leer el registro de emisión", ex);
            return new();
        }
    }
}
