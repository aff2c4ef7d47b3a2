namespace ZenvaTec.Models;

public class ScheduledEvent
{
    public const string SavedBreakPrefix = "tanda:";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Puesto al que apunta el evento: vacío manda el principal; un nombre de AUX,
    /// ese puesto propio.
    /// </summary>
    public string Player { get; set; } = string.Empty;

    public TimeSpan TriggerTime { get; set; }
    /// <summary>
    /// Only an empty Player means the main player; any other text, even spaces, is treated as an
    /// AUX name.
    /// </summary>
    public bool TargetsAux => !string.IsNullOrEmpty(Player);

    /// <summary>
    /// Fin de la ventana cuando RepeatEveryMinutes &gt; 0: el mismo evento se repite
    /// cada N minutos entre TriggerTime y este instante (incluido). Vacío o sin
    /// repetición: se dispara solo a TriggerTime.
    /// </summary>
    public TimeSpan? EndTime { get; set; }
    public int RepeatEveryMinutes { get; set; }

    /// <summary>Las horas del día en que el evento dispara (una, o la cadena de su ventana).</summary>
    public IEnumerable<TimeSpan> TimesOfDay()
    {
        // Without a repeat interval, EndTime is ignored and the event fires once, at TriggerTime.
        if (RepeatEveryMinutes <= 0)
        {
            yield return TriggerTime;
            yield break;
        }
        // With no end time the window runs to 23:59. From 07:00 to 08:00 every 15 min, the times
        // are 07:00, 07:15, 07:30, 07:45 and 08:00. An end time earlier than the start yields
        // nothing.
        var last = EndTime ?? new TimeSpan(23, 59, 0);
        // The one-day bound stops the loop from running past midnight when EndTime lies beyond 24
        // h.
        for (var t = TriggerTime; t <= last && t < TimeSpan.FromDays(1); t += TimeSpan.FromMinutes(RepeatEveryMinutes))
        {
            yield return t;
        }
    }
    public EventType Type { get; set; }
    public EventEntryMode EntryMode { get; set; }
    public AfterBreak AfterEvent { get; set; }
    /// <summary>
    /// A weather event also says the time when Parameters lists "hora", and a time event also gives
    /// the weather when it lists "clima". Entries are comma-separated, trimmed and compared
    /// ignoring case.
    /// </summary>
    public bool SaysTime => Type == EventType.TimeAnnouncement
                            || Type == EventType.WeatherAnnouncement && HasOption("hora");

    public bool SaysWeather => Type == EventType.WeatherAnnouncement
                               || Type == EventType.TimeAnnouncement && HasOption("clima");

    /// <summary>Cada opción es un texto propio — "hora".</summary>
    private bool HasOption(string option)
        => (Parameters ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
               .Any(p => p.Trim().Equals(option, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Los archivos del evento: TargetPath admite varios, separados por | o saltos de línea.
    /// </summary>
    public List<string> TargetFiles() => (TargetPath ?? "")
        .Split(['|', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Trim())
        .Where(p => p.Length > 0)
        .ToList();
    /// <summary>
    /// Los clips ya preparados para la cola; no se guardan.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public IReadOnlyList<string>? PreparedClips { get; set; }

    /// <summary>
    /// Playlist, ExternalCommand and AuxStop are not breaks.
    /// </summary>
    public bool IsBreak => Type is EventType.SingleFile or EventType.Jingle or EventType.CommercialBlock
        or EventType.TimeAnnouncement or EventType.Files or EventType.PlaylistBreak
        or EventType.RandomFolder or EventType.WeatherAnnouncement;
    /// <summary>
    /// The order here does not matter: DaysDisplay always lists days from Monday to Sunday.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = new();
    
    public bool IsRecurring { get; set; } = true;
    public DateTime? LastExecuted { get; set; }
    public DateTime? SpecificDate { get; set; }
    
    /// <summary>
    /// TargetFiles splits this value on '|', CR or LF and drops blank pieces.
    /// </summary>
    public string TargetPath { get; set; } = string.Empty;

    public string Parameters { get; set; } = string.Empty;

    /// <summary>
    /// Cuánto dura el fade entre el aire y el evento; 1.5 s por defecto.
    /// </summary>
    public int TransitionDurationMs { get; set; } = 1500;

    /// <summary>
    /// Cuántos segundos del tema previo se reproducen ANTES de cortarlo para dar paso
    /// a la locución.
    /// </summary>
    public int RewindSeconds { get; set; } = 2;

    /// <summary>
    /// De qué carpeta salió cada uno de los temas al azar de este paso la última
    /// vez — el reanudar no lo repite.
    /// </summary>
    public List<string> PlayedFromFolder { get; set; } = new();

    /// <summary>Como se ve en la columna "Tipo": el tipo, más el puesto al que
    /// apunta solo cuando no es el principal.</summary>
    public string TypeDisplay => TargetsAux
        ? (AuxName?.Invoke(Player) ?? "AUX borrado") + " · " + KindDisplay
        : KindDisplay;

    /// <summary>Quién pone el nombre de un puesto AUX; el editor apunta su lista.</summary>
    public static Func<string, string?>? AuxName { get; set; }

    /// <summary>
    /// SingleFile and Jingle share the label "Archivo".
    /// </summary>
    private string KindDisplay => Type switch
    {
        EventType.Playlist => "Playlist",
        EventType.SingleFile or EventType.Jingle => "Archivo",
        EventType.CommercialBlock => "Tanda",
        EventType.TimeAnnouncement => "Hora certera",
        EventType.ExternalCommand => "Comando",
        EventType.Files => "Archivos",
        EventType.PlaylistBreak => "Corte: playlist",
        EventType.RandomFolder => "Al azar",
        EventType.WeatherAnnouncement => "Clima",
        EventType.AuxStop => "Stop AUX",
        _ => ""
    };

    public string EntryModeDisplay => EntryMode switch
    {
        EventEntryMode.StartNow => "Cut",
        EventEntryMode.WaitForTrackEnd => "Fin de pista",
        EventEntryMode.FadeOutThenStart => "Fade",
        _ => ""
    };

    /// <summary>
    /// Marca para la columna Estado: «Activo» o «Pausado» según IsEnabled.
    /// </summary>
    public string StatusDisplay => IsEnabled ? "Activo" : "Pausado";

    public bool IsEnabled { get; set; } = true;

    // La hora como "07:00" o "07:00–12:30 c/15 min".
    public string TriggerTimeDisplay => RepeatEveryMinutes > 0
        ? $"{TriggerTime:hh\\:mm}–{EndTime ?? new TimeSpan(23, 59, 0):hh\\:mm} c/{RepeatEveryMinutes} min"
        : EndTime is { } end ? $"{TriggerTime:hh\\:mm}–{end:hh\\:mm}" : TriggerTime.ToString("hh\\:mm");

    /// <summary>
    /// Null or empty shows "---"; exactly seven entries show "Diario". For example, [Sunday,
    /// Monday] shows as "Lu Do".
    /// </summary>
    public string DaysDisplay
    {
        get
        {
            if (Days == null || Days.Count == 0) return "---";
            if (Days.Count == 7) return "Diario";

            var shortNames = new Dictionary<DayOfWeek, string> {
                { DayOfWeek.Monday, "Lu" }, { DayOfWeek.Tuesday, "Ma" }, { DayOfWeek.Wednesday, "Mi" },
                { DayOfWeek.Thursday, "Ju" }, { DayOfWeek.Friday, "Vi" }, { DayOfWeek.Saturday, "Sa" }, { DayOfWeek.Sunday, "Do" }
            };

            var sortedDays = new List<string>();
            foreach (var d in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
            {
                if (Days.Contains(d)) sortedDays.Add(shortNames[d]);
            }

            return string.Join(" ", sortedDays);
        }
    }
}
