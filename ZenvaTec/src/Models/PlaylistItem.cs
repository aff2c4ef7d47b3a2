using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenvaTec.Models;

/// <summary>
/// A playlist row on top of MediaItem. Computed display texts get their own change notices from the
/// setters they depend on.
/// </summary>
public class PlaylistItem : MediaItem, INotifyPropertyChanged
{
    private int _order;
    private DateTime _estimatedStartTime;
    private PlaylistItemStatus _status;
    private TimeSpan? _startOffset;
    private bool _isSkipped;
    private bool _repeatThis;

    public int Order
    {
        get => _order;
        set { _order = value; OnPropertyChanged(); }
    }

    public DateTime EstimatedStartTime
    {
        get => _estimatedStartTime;
        set
        {
            _estimatedStartTime = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EstimatedStartTimeDisplay));
        }
    }

    public TimeSpan? StartOffset
    {
        get => _startOffset;
        // Only the display text is announced, because nothing binds to StartOffset directly.
        set { _startOffset = value; OnPropertyChanged(nameof(EstimatedStartTimeDisplay)); }
    }

    /// <summary>
    /// An offset, when set, replaces the clock time. For example, 1 h 5 min 3 s shows as
    /// "+1:05:03".
    /// </summary>
    public string EstimatedStartTimeDisplay => _startOffset is { } offset
        ? $"+{offset:h\\:mm\\:ss}"
        : _estimatedStartTime.ToString("HH:mm:ss");

    public PlaylistItemStatus Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public bool IsSkipped
    {
        get => _isSkipped;
        set { _isSkipped = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public bool RepeatThis
    {
        get => _repeatThis;
        set { _repeatThis = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public string StatusDisplay
    {
        get
        {
            // Un «Saltar» marcado manda sobre el estado de la fila en cola o ya reproducida.
            if (IsSkipped && (Status == PlaylistItemStatus.InQueue || Status == PlaylistItemStatus.Played)) return "Saltar";
            // This relies on the declared order of PlaylistItemStatus: the ↻ mark appears only for
            // statuses declared at or before Playing.
            return RepeatThis && Status <= PlaylistItemStatus.Playing ? $"{StatusText} ↻" : StatusText;
        }
    }

    private string StatusText => _status switch
    {
        PlaylistItemStatus.InQueue => "En Cola",
        PlaylistItemStatus.Next => "► Siguiente",
        PlaylistItemStatus.Playing => "♪ EN AIRE",
        PlaylistItemStatus.Played => "Reproducido",
        PlaylistItemStatus.Error => "✕ Error",
        PlaylistItemStatus.Interrupted => "Interrumpida en " + InterruptedAt,
        _ => ""
    };

    /// <summary>La nota de la etiqueta del nivel, lista sin dar otra vuelta al medidor.</summary>
    public string? GainToolTip { get; private set; }

    /// <summary>
    /// Pone las dos de una vez y avisa SOLO si cambiaron: el medidor las repasa
    /// a cada muestra aun estando en pausa, y un aviso cada una es repintar
    /// dos textos sin haberse movido nada.
    /// </summary>
    public void SetGain(string? display, string? toolTip)
    {
        // Two values equal to the current ones raise no notice at all.
        if (display == GainDisplay && toolTip == GainToolTip) return;
        GainDisplay = display!;
        GainToolTip = toolTip;
        OnPropertyChanged(nameof(GainDisplay));
        OnPropertyChanged(nameof(GainToolTip));
    }

    // La categoría de la fila; se copia junto con ella en CopyForList.
    private string _category = string.Empty;
    public string Category
    {
        get => _category;
        set { _category = value; OnPropertyChanged(); }
    }

    /// <summary>Vuelve a mirar, en vivo, todo lo que dibuja la fila a partir de
    /// los metadatos leídos.</summary>
    public void ApplyMetadata(MediaItem meta)
    {
        if (!string.IsNullOrWhiteSpace(meta.Title)) Title = meta.Title;
        if (!string.IsNullOrWhiteSpace(meta.Artist)) Artist = meta.Artist;
        // Album, Genre, Year and CoverArt are overwritten even when empty. Title and Artist change
        // only when not blank, Duration only when positive, and Type only when known.
        Album = meta.Album;
        Genre = meta.Genre;
        Year = meta.Year;
        if (meta.Duration > TimeSpan.Zero) Duration = meta.Duration;
        if (meta.Type != MediaType.Unknown) Type = meta.Type;
        CoverArt = meta.CoverArt;
        // Derived names (DisplayTitle, DurationDisplay, TypeIcon) are raised too, because their
        // getters read the fields set above.
        foreach (string prop in new[] { "Title", "Artist", "DisplayTitle", "Album",
            "Duration", "DurationDisplay", "Type", "TypeIcon", "CoverArt" })
            OnPropertyChanged(prop);
    }

    public bool IsLiveInput => EntryKind == PlaylistEntryKind.LiveInput;

    public bool IsBlock => EntryKind == PlaylistEntryKind.Block;

    /// <summary>
    /// LiveInput and Block are not special entries, even though they are not plain files either.
    /// </summary>
    public bool IsSpecial => EntryKind is PlaylistEntryKind.TimeAnnounce or PlaylistEntryKind.StopCommand
        or PlaylistEntryKind.Pause or PlaylistEntryKind.RandomFile or PlaylistEntryKind.Stream;

    public string TypeIcon => EntryKind switch
    {
        PlaylistEntryKind.LiveInput => "●",
        PlaylistEntryKind.Block => "≡",
        PlaylistEntryKind.TimeAnnounce => "◷",
        PlaylistEntryKind.StopCommand => "■",
        PlaylistEntryKind.Pause => "‖",
        PlaylistEntryKind.RandomFile => "⇄",
        PlaylistEntryKind.Stream => "◎",
        _ => Type == MediaType.Video ? "▶" : "♪"
    };

    /// <summary>
    /// `GainDisplay` lo pone el medidor: la fila no lo calcula, lo muestra.
    /// </summary>
    public string GainDisplay { get; private set; } = string.Empty;

    public string DurationDisplay
    {
        get
        {
            // An "until" time takes precedence over any duration; for example, 14:30 shows as
            // "hasta 14:30".
            if (Until is { } until) return $"hasta {until:hh\\:mm}";
            // && binds tighter than ||, so a stop command always shows "—", but a random file
            // shows it only while it has no duration.
            if (EntryKind == PlaylistEntryKind.StopCommand
                || EntryKind == PlaylistEntryKind.RandomFile && Duration <= TimeSpan.Zero)
            {
                return "—";
            }
            if (EntryKind == PlaylistEntryKind.Stream && Duration <= TimeSpan.Zero) return "sin límite";
            // 1:02:03 shows as "01:02:03" and 4:05 as "04:05". Days are not part of either format.
            return Duration.TotalHours >= 1 ? Duration.ToString("hh\\:mm\\:ss") : Duration.ToString("mm\\:ss");
        }
    }

    /// <summary>Copia independiente para mostrar, con la hora estimada propia y el estado
    /// inicial de siempre.</summary>
    public PlaylistItem CopyForList() => new()
    {
        EntryKind = EntryKind,
        InputId = InputId,
        Until = Until,
        Folder = Folder,
        FilePath = FilePath,
        Title = Title,
        Artist = Artist,
        Album = Album,
        Genre = Genre,
        Year = Year,
        Duration = Duration,
        Type = Type,
        CoverArt = CoverArt,
        Category = Category,
        Status = PlaylistItemStatus.InQueue
    };

    /// <summary>El archivo se movió y la fila pasa a apuntar a su nueva ruta: los campos
    /// que dependen de ella vuelven a salir en pantalla.</summary>
    public void Relocate(string newPath)
    {
        // FileName and DisplayTitle are derived from the path, so they are announced along with
        // it.
        FilePath = newPath;
        foreach (var property in new[] { nameof(FilePath), nameof(FileName), nameof(DisplayTitle) })
            OnPropertyChanged(property);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // A null name is sent as an empty string, which WPF bindings read as "all properties
        // changed".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));
    }

    /// <summary>
    /// Setting this raises no notice. Set it before Status becomes Interrupted so that
    /// StatusDisplay picks it up.
    /// </summary>
    public string InterruptedAt { get; set; } = string.Empty;
}
