using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Helpers;
using ZenvaTec.Services;
using ZenvaTec.Models;

namespace ZenvaTec.ViewModels;

/// <summary>An auxiliary player's panel: its own name, playlist, level,
/// and ramp. There is one of these per live player — a sound board.</summary>
public sealed class AuxViewModel : ViewModelBase
{
    private double _progress;   // 0..100 of the track, or 0 when there is no timeline

    public AuxViewModel(AuxPlayer player, Action save, Func<bool> masterRunning)
    {
        Player = player;
        _save = save;
        _masterRunning = masterRunning;
        // Every change on the player re-raises the bound properties through Refresh.
        player.Changed += Refresh;
    }

    private readonly Action _save;
    private readonly Func<bool> _masterRunning;      // the main player, for routed-to-it decks

    /// <summary>The live player this panel controls — the panel follows it, never a copy.</summary>
    public AuxPlayer Player { get; }

    public Guid Id => Player.Definition.Id;
    public string PanelId => "aux:" + Id;

    public string Name => Player.Name;
    public ObservableCollection<PlaylistItem> Items => Player.List.Items;

    /// <summary>Where the deck is routed, named for the operator ("→ Musica 1", "→ Aire").</summary>
    public string TargetText => "→ " + Player.TargetText;

    /// <summary>True when the deck goes to the air.</summary>
    public bool IsAir => Player.Definition.Target == AuxTarget.Air;

    private string _problem = "";

    /// <summary>The routing problem, if any. Empty when the deck is fine.</summary>
    public string Problem
    {
        get => _problem;
        private set => SetProperty(ref _problem, value);
    }

    public bool IsPlaying => Player.State == AuxPlayState.Playing;
    public bool IsPaused => Player.State == AuxPlayState.Paused;
    public string NowText => Player.Current?.DisplayTitle ?? "";

    public bool Loop { get => Player.Definition.Loop; set { Player.Definition.Loop = value; Changed(); } }
    /// <summary>
    /// Changing shuffle restarts the round so the new order takes effect.
    /// </summary>
    public bool Shuffle { get => Player.Definition.Shuffle; set { Player.Definition.Shuffle = value; Player.ResetRound(); Changed(); } }
    public bool Crossfade { get => Player.Definition.Crossfade; set { Player.Definition.Crossfade = value; Changed(); } }
    public bool Ducking { get => Player.Definition.Ducking; set { Player.Definition.Ducking = value; Player.ApplyLevel(); Changed(); } }
    public bool IsMuted { get => Player.Definition.Muted; set { Player.Definition.Muted = value; Player.ApplyLevel(); Changed(); } }

    /// <summary>Output CUE.</summary>
    public bool IsCue
    {
        get => Player.Input.Cue;
        // Unlike the other toggles this does not call _save; the flag lives on the input, not the
        // definition.
        set { Player.Input.Cue = value; OnPropertyChanged(); }
    }

    public double VolumeDb
    {
        get => Player.Definition.GainDb;
        set
        {
            // Snapped to half decibels and clamped to -60..+10, for example 3.3 becomes 3.5 and
            // -70 becomes -60. An unchanged value skips the save.
            value = Math.Clamp(Math.Round(value * 2) / 2, InputTileViewModel.MinGainDb, InputTileViewModel.MaxGainDb);
            if (Player.Definition.GainDb == value) return;
            Player.Definition.GainDb = value;
            Player.ApplyLevel();
            OnPropertyChanged();
            OnPropertyChanged(nameof(VolumeText));
            _save();
        }
    }

    public string VolumeText => InputTileViewModel.FormatDb(VolumeDb);

    public MeterReading Meter { get => _meter; private set => SetProperty(ref _meter, value); }
    private MeterReading _meter = MeterReading.Off;
    private readonly MeterBallistics _ballistics = new();

    /// <summary>0..100 of the track; 0 when the input has no timeline (a device, a stream).</summary>
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }

    /// <summary>Remaining time — aux decks are cart-machine style countdowns ("how much
    /// is left before I act"), so this is "-01:23", not an up-counter.</summary>
    public string TimeText { get => _timeText; private set => SetProperty(ref _timeText, value); }
    private string _timeText = "";

    public string CountText => $"{Items.Count} pistas";

    /// <summary>
    /// Raises the calling property's name and persists the definition.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
    {
        OnPropertyChanged(name);
        _save();
    }

    public void Refresh()
    {
        foreach (var p in new[] { nameof(Name), nameof(TargetText), nameof(IsAir), nameof(IsPlaying), nameof(IsPaused), nameof(NowText), nameof(CountText) })
            OnPropertyChanged(p);
        UpdatePosition();
    }

    /// <summary>One meter tick.</summary>
    public void UpdateMeter() => Meter = _ballistics.Update(Player.Input.TakeLevels());

    /// <summary>One position tick — routing problem, progress bar and remaining time.</summary>
    public void UpdatePosition()
    {
        // A deck routed to the studio depends on the main player's card, so its absence is
        // reported before any route problem.
        var matrixGone = Player.Definition.Target == AuxTarget.Streaming && !_masterRunning();
        Problem = matrixGone ? "Sin tarjeta del máster" : Player.Route.Problem ?? "";

        if (Player.State == AuxPlayState.Stopped) { Progress = 0; TimeText = ""; return; }

        var position = Player.Input.Position;
        if (!position.HasTimeline) { Progress = 0; TimeText = position.IsLive ? "EN VIVO" : ""; return; }

        // For example, 30000 ms into a 120000 ms track gives 25 and 90 seconds remaining. Math.Max
        // keeps the countdown from going negative if the time passes the length.
        Progress = 100.0 * position.TimeMs / position.LengthMs;
        TimeText = "-" + TimeFormatter.FormatDuration(TimeSpan.FromMilliseconds(Math.Max(0, position.LengthMs - position.TimeMs)));
    }
}
