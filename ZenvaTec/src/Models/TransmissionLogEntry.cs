using System;

namespace ZenvaTec.Models;

/// <summary>
/// Registro de cada elemento emitido: hora, nombre, duración real y estado.
/// Guardado en data/transmission_log.json en training/fm.
/// </summary>
public class TransmissionLogEntry
{
    public long Id { get; set; }

    /// <summary>Fecha/hora en que arrancó el elemento.</summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>"Song", "Commercial", "Series".</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Nombre del archivo.</summary>
    public string ItemName { get; set; } = string.Empty;

    /// <summary>Ruta completa del archivo.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>Duración que duró de verdad, en segundos.</summary>
    public double DurationPlayed { get; set; }

    /// <summary>Nombre de la playlist en la que estaba cuando se reprodujo.</summary>
    public string PlaylistName { get; set; } = string.Empty;

    /// <summary>"Completed", "Interrupted", "Error", "Started".</summary>
    public string Status { get; set; } = "Completed";

    /// <summary>
    /// Timestamp is local time from DateTime.Now, shown to the second.
    /// </summary>
    public string TimestampDisplay => Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// Only Commercial and Series are translated. "Song" and unknown types appear as stored.
    /// </summary>
    public string TypeDisplay => Type switch { "Commercial" => "Comercial", "Series" => "Serie", _ => Type };
    public string DurationDisplay
    {
        get
        {
            // Rounds to whole seconds first, so 59.6 s displays as "01:00".
            var t = TimeSpan.FromSeconds(Math.Round(DurationPlayed));
            // Hours appear only from one hour up: 3725 s gives "1:02:05", while 754 s gives
            // "12:34".
            return t.ToString(DurationPlayed >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
        }
    }
    /// <summary>
    /// "Started" means the entry has not been closed by Finish yet.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "Completed" => "Completa",
        "Interrupted" => "Interrumpida",
        "Error" => "No salió",
        "Started" => "Al aire",
        _ => Status
    };

    /// <summary>Cliente asignado al spot, o vacío (cortintas, canciones).</summary>
    public string Client { get; set; } = string.Empty;

    /// <summary>SpotCode asignado al spot, o vacío (cortintas, canciones).</summary>
    public string SpotCode { get; set; } = string.Empty;

    /// <summary>Cierra la entrada: mide cuánto duró de verdad y decide el estado. Si el
    /// elemento no llegó a empezar se marca Error (registro antiguo sin sonido). Si terminó
    /// antes de tiempo es «Interrupted» (estilo OXITIME).</summary>
    public void Finish(DateTime end, double nominalSeconds, bool failed = false)
    {
        // A failed item always logs 0 s. Otherwise the elapsed time is clamped at 0 if end
        // precedes the start, then rounded to one decimal.
        DurationPlayed = failed ? 0 : Math.Round(Math.Max(0, (end - Timestamp).TotalSeconds), 1);
        // Tolerance is 10% of nominal, kept between 0.5 and 2 s. A 3 s jingle gets 0.5 s, 10 s
        // gets 1 s, and a 180 s song gets 2 s.
        double tol = Math.Clamp(nominalSeconds * 0.1, 0.5, 2.0);
        // Error wins over everything else. A nominal of 0 never yields Interrupted. A 180 s song
        // is Interrupted at 177.9 s and Completed at 178.5 s.
        Status = failed ? "Error" : nominalSeconds > 0 && DurationPlayed < nominalSeconds - tol ? "Interrupted" : "Completed";
    }
}
