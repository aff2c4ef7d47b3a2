using System.Globalization;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;

namespace ZenvaTec.ViewModels;

/// <summary>
/// One tile in the switcher grid. Wraps a session input, exposes what the
/// tile renders (header, thumbnail, state), and the
/// Warming/Program/Preview tags, per-input cue and attenuation controls.
/// Shared by the grid items and the thumbnail strips for the Multiview
/// combos.
/// </summary>
public sealed class InputTileViewModel : ViewModelBase
{
    public InputTileViewModel(InputSource input, int index)
    {
        Input = input;
        _index = index;
    }

    /// <summary>Live thumbnail frame source; null until the engine grants the
    /// session a snapshot level (<see cref="InputSource.UpdatesSnapshots"/>).</summary>
    public IFrameSource? Thumbnail { get; private set; }

    public void SetThumbnail(IFrameSource? source) => Thumbnail = source;

    public InputSource Input { get; }

    private int _index;

    /// <summary>1-based grid key — the tile's header and switcher hotkey (1–9,0).
    /// Mutable because position changes must renumber the whole grid
    /// (automation is permanently key 0, moved tiles take the target key).</summary>
    public int Index
    {
        get => _index;
        // Header embeds the index, so renumbering must refresh it too.
        set { if (SetProperty(ref _index, value)) OnPropertyChanged(nameof(Header)); }
    }

    /// <summary>Tile title: the hotkey label plus the input's display name.</summary>
    public string Header => $"{Index}  {Input.Name}";

    /// <summary>Human kind label for the tooltip/details.</summary>
    public string KindText => Input.Kind switch
    {
        InputKind.Automation => "Playlist",
        InputKind.Video => "Video",
        InputKind.Camera => "Cámara",
        InputKind.Stream => "Stream",
        InputKind.Image => "Imagen",
        InputKind.Color => "Color",
        InputKind.Microphone => "Micrófono",
        InputKind.YouTube => "YouTube",
        InputKind.VirtualSet => "Set virtual",
        InputKind.WindowCapture => "Captura",
        InputKind.Ndi => "NDI",
        _ => ""
    };

    /// <summary>Glyph for the kind badge on the thumbnail.</summary>
    public string KindGlyph => Input.Kind switch
    {
        InputKind.Automation => "\uE8FD",    // Timeline
        InputKind.Video => "\uE714",       // Video
        InputKind.Camera => "\uE722",      // Camera
        InputKind.Stream => "\uE774",      // Globe
        InputKind.Image => "\uEB9F",       // Photo
        InputKind.Color => "\uE790",       // Color
        InputKind.Microphone => "\uE720",  // Microphone
        InputKind.YouTube => "\uE768",     // Play
        InputKind.Ndi => "\uE839",         // Antenna
        InputKind.WindowCapture => "\uE7F4",     // Monitor
        _ => "\uE7C3"
    };

    /// <summary>
    /// Automation is the Playlist input. It can never be removed or powered off.
    /// </summary>
    public bool IsAutomation => Input.Kind == InputKind.Automation;
    public bool CanRemove => !IsAutomation;
    public bool IsEnabled => Input.Definition.Enabled;
    public bool CanPowerOff => !IsAutomation;
    public string PowerActionText => IsEnabled ? "Apagar entrada" : "Encender entrada";

    // ----- state flags -----

    private bool _isProgram;
    /// <summary>ON AIR: this input is currently on PGM (red tag, full opacity).</summary>
    public bool IsProgram { get => _isProgram; set => SetProperty(ref _isProgram, value); }

    private bool _isPreview;
    /// <summary>PRV: this input is being inspected locally (yellow tag).</summary>
    public bool IsPreview { get => _isPreview; set => SetProperty(ref _isPreview, value); }

    private bool _overlay1, _overlay2, _overlay3, _overlay4;
    /// <summary>DVE markers (O1–O4, port of vMix OV1–OV4, not a mix): the input
    /// rides overlay layer 1–4. Drawn as badges on the tile.</summary>
    public bool Overlay1 { get => _overlay1; set => SetProperty(ref _overlay1, value); }
    public bool Overlay2 { get => _overlay2; set => SetProperty(ref _overlay2, value); }
    public bool Overlay3 { get => _overlay3; set => SetProperty(ref _overlay3, value); }
    public bool Overlay4 { get => _overlay4; set => SetProperty(ref _overlay4, value); }

    public bool HasError => Input.State == InputState.Error;

    /// <summary>
    /// Error shows the engine's last error text when there is one. Other unlisted states read as
    /// stopped for automation and powered inputs, and as off for disabled ones.
    /// </summary>
    public string StateText => Input.State switch
    {
        InputState.Live => "En vivo",
        InputState.Starting => "Conectando…",
        InputState.Ended => "Terminó",
        InputState.Error => Input.LastError ?? "Error",
        _ => IsAutomation || IsEnabled ? "Detenida" : "Apagada"
    };

    // ----- audio -----

    public bool HasAudio => Input.HasAudio;

    public bool IsMuted
    {
        get => Input.Definition.Muted;
        // Writes straight through to the definition and always notifies, even when the value is
        // unchanged.
        set { Input.Definition.Muted = value; OnPropertyChanged(); }
    }

    /// <summary>Clean-feed binding: when on, the input's audio
    /// follows its cut/fade/T in/out on PGM instead of always sounding.</summary>
    public bool AudioFollowsVideo
    {
        get => Input.Definition.AudioFollowsVideo;
        set { Input.Definition.AudioFollowsVideo = value; OnPropertyChanged(); }
    }

    public bool IsCue
    {
        get => Input.Cue;
        set
        {
            // Skips the write and the notification when the cue is already in the requested state.
            if (Input.Cue == value) return;
            Input.Cue = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Attenuation in dB; 0 = unity, floor -60 dB acts as silence.
    /// Normalised to the 0.5 dB slider grid.</summary>
    public double GainDb
    {
        get => Input.Definition.GainDb;
        set
        {
            // Rounds to the 0.5 dB grid before clamping, so -3.26 becomes -3.5 and 12.3 becomes
            // 12.5 and then 10. Math.Round uses banker's rounding, so exact quarter steps go to
            // the even half step: 1.25 gives 1.0 and -3.25 gives -3.0.
            value = Math.Clamp(Math.Round(value * 2) / 2.0, MinGainDb, MaxGainDb);
            // Compares after normalising, so nudges that land on the same step raise no change
            // notifications.
            if (Input.Definition.GainDb == value) return;
            Input.Definition.GainDb = value;
            OnPropertyChanged();
            // GainText is derived from GainDb and has no setter of its own, so it must be notified
            // here.
            OnPropertyChanged(nameof(GainText));
        }
    }

    public string GainText => FormatDb(GainDb);

    /// <summary>
    /// Anything at or below the -60 dB floor reads "-∞". The third format section covers exactly
    /// zero, so 2 gives "+2.0", -3.5 gives "-3.5" and 0 gives "0.0". The invariant culture keeps
    /// the dot as decimal separator.
    /// </summary>
    public static string FormatDb(double db) =>
        db <= MinGainDb ? "-∞" : db.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

    // ----- level meter -----

    private readonly MeterBallistics _meter = new();

    /// <summary>
    /// Starts as Off, so the meter shows nothing until the first UpdateMeter.
    /// </summary>
    private MeterReading _meterReading = MeterReading.Off;
    /// <summary>Ballistics-smoothed meter reading; the level V-meter binds to it per tile.</summary>
    public MeterReading Meter { get => _meterReading; private set => SetProperty(ref _meterReading, value); }

    /// <summary>Pulls and smooths the input's newest levels.</summary>
    public void UpdateMeter() => Meter = _meter.Update(Input.TakeLevels());

    // ----- info bar: progress + time -----

    public const double MinGainDb = -60, MaxGainDb = 10;

    private double _progress;
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }

    private string _elapsedText = "", _remainingText = "";
    public string ElapsedText { get => _elapsedText; private set => SetProperty(ref _elapsedText, value); }
    /// <summary>Countdown with sign: "-01:23".</summary>
    public string RemainingText { get => _remainingText; private set => SetProperty(ref _remainingText, value); }

    private bool _hasTimeline, _isLive, _isEnding;
    public bool HasTimeline { get => _hasTimeline; private set => SetProperty(ref _hasTimeline, value); }
    public bool IsLive { get => _isLive; private set => SetProperty(ref _isLive, value); }
    public bool IsEnding { get => _isEnding; private set => SetProperty(ref _isEnding, value); }

    /// <summary>Refreshes the progress bar / elapsed / remaining time from the
    /// engine's media timeline. The "ending" state (10 s or less) is what the
    /// operator is watching for when the live programme is about to run out.</summary>
    public void UpdatePosition()
    {
        var pos = Input.Position;
        HasTimeline = pos.HasTimeline;
        IsLive = pos.IsLive;
        // Live streams and sources with no timeline clear every field, so no stale time from an
        // earlier clip remains visible.
        if (!pos.HasTimeline)
        {
            Progress = 0;
            ElapsedText = RemainingText = "";
            IsEnding = false;
            return;
        }
        // Floored at zero, so the countdown never shows a negative time once playback passes the
        // length.
        var remaining = TimeSpan.FromMilliseconds(Math.Max(0, pos.LengthMs - pos.TimeMs));
        // Percent for the progress bar. At 45 000 of 60 000 ms this is 75, with 15 s remaining and
        // not yet ending.
        Progress = 100.0 * pos.TimeMs / pos.LengthMs;
        ElapsedText = TimeFormatter.FormatDuration(TimeSpan.FromMilliseconds(pos.TimeMs));
        RemainingText = "-" + TimeFormatter.FormatDuration(remaining);
        // The threshold includes zero, so a finished clip stays in the ending state.
        IsEnding = remaining.TotalSeconds <= 10;
    }

    /// <summary>Secondary line under the name: kind plus source path (tooltip-like detail).</summary>
    public string Details => string.IsNullOrWhiteSpace(Input.Definition.Source)
        ? KindText : KindText + ": " + Input.Definition.Source;

    /// <summary>Set virtual: its tile exposes numbered shots
    /// (vMix's Recall 1…N) instead of one play/stop.</summary>
    public bool IsVirtualSet => Input is VirtualSetSource;

    /// <summary>Recall buttons for a virtual set's saved shots — each carries
    /// the shot's name and marks the active shot. Empty for every other kind.</summary>
    public IReadOnlyList<ShotChoice> Shots
    {
        get
        {
            // The list is rebuilt on every read, and RefreshShots makes bindings read it again.
            if (Input is not VirtualSetSource v) return [];
            var shots = new List<ShotChoice>();
            foreach (var name in v.ShotNames)
            {
                var label = ShotLabel(name);
                // Distinct labels keep the buttons readable side by side.
                if (shots.Any(s => s.Label.Equals(label, StringComparison.OrdinalIgnoreCase)))
                    label += (shots.Count + 1).ToString();
                shots.Add(new ShotChoice(name, label,
                    name.Equals(v.CurrentShot, StringComparison.OrdinalIgnoreCase)));
            }
            return shots;
        }
    }

    public bool HasShots => Input is VirtualSetSource v && v.ShotNames.Count > 0;

    /// <summary>Button caption for a shot: a short form of the shot name.</summary>
    private static string ShotLabel(string name)
    {
        // Splits on spaces only. A blank or all-space name yields "?".
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        // With several words, the caption is the upper-cased initials of the first three: "close
        // up left" gives "CUL".
        if (words.Length > 1) return string.Concat(words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
        // A single word of up to five glyphs is kept as is ("A1", "OV4", "LIVE");
        // anything longer keeps its first three glyphs plus its digit suffix.
        if (name.Length <= 5) return name;
        // Collects the trailing run of digits, so "Camera12" gives "Cam12" and "Presenter" gives
        // "Pre".
        var digits = new string(name.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return name[..3] + digits;
    }

    /// <summary>Re-renders the Shot buttons after a recall (state round-trip).</summary>
    public void RefreshShots() { OnPropertyChanged(nameof(Shots)); OnPropertyChanged(nameof(HasShots)); }

    public void RefreshState()
    {
        // A state change can switch the active shot, so virtual-set buttons are rebuilt.
        if (IsVirtualSet) RefreshShots();
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(IsEnabled));
        // The power caption follows IsEnabled, so both are notified together.
        OnPropertyChanged(nameof(PowerActionText));
    }

    public void RefreshName() { OnPropertyChanged(nameof(Header)); OnPropertyChanged(nameof(Details)); }
}

/// <summary>One virtual-set shot button: the shot it recalls, its caption
/// and whether it is the set's active shot.</summary>
public sealed record ShotChoice(string Name, string Label, bool IsCurrent);
