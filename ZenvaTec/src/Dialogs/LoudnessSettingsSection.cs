/*
 * Binds a LoudnessSettings object to the section's controls: Load fills the controls from it and
 * Save writes them back. The status line comes from a callback supplied through Connect, and the
 * clear button runs the second callback.
 */
using ZenvaTec.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZenvaTec.Dialogs;

/// <summary>
/// The loudness-normalisation section of settings. The status line is refreshed every second
/// while the section is shown.
/// </summary>
public partial class LoudnessSettingsSection : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Func<string>? _status;
    private Action? _clear;

    public LoudnessSettingsSection()
    {
        InitializeComponent();
        // The timer is started on Loaded and stopped on Unloaded, so polling only happens while
        // the section is on screen.
        _timer.Tick += (_, _) => RefreshStatus();
        Loaded += (_, _) => { RefreshStatus(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    public void Connect(Func<string> status, Action clear)
    {
        _status = status;
        _clear = clear;
        RefreshStatus();
    }

    public void Load(LoudnessSettings s)
    {
        ChkLoudness.IsChecked = s.Enabled;
        Helpers.EditorFields.Select(CboTarget, s.TargetLufs.ToString(CultureInfo.InvariantCulture));
        // This fallback is used when the stored target matches none of the combo box items.
        if (CboTarget.SelectedIndex < 0) CboTarget.SelectedIndex = 1; // -16
        TxtMaxBoost.Text = s.MaxBoostDb.ToString("0.#", CultureInfo.CurrentCulture);
        ChkMusic.IsChecked = s.Music;
        ChkSpots.IsChecked = s.Spots;
        ChkMovies.IsChecked = s.Movies;
        ChkRandom.IsChecked = s.RandomFolder;
        Block.IsEnabled = s.Enabled;
    }

    public void Save(LoudnessSettings s)
    {
        s.Enabled = ChkLoudness.IsChecked == true;
        // The target is parsed with the invariant culture, the same culture Load uses to select
        // it. If parsing fails, the previous TargetLufs value is kept.
        if (int.TryParse(Helpers.EditorFields.Value(CboTarget, "-16"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int target))
            s.TargetLufs = target;
        // The boost is parsed with the user's culture, matching how Load formats it. It is clamped
        // to the range 0 to 24, and unparseable text leaves MaxBoostDb unchanged.
        if (double.TryParse(TxtMaxBoost.Text, NumberStyles.Float,
                CultureInfo.CurrentCulture, out double boost))
            s.MaxBoostDb = Math.Clamp(boost, 0, 24);
        s.Music = ChkMusic.IsChecked == true;
        s.Spots = ChkSpots.IsChecked == true;
        s.Movies = ChkMovies.IsChecked == true;
        s.RandomFolder = ChkRandom.IsChecked == true;
    }

    private void Enabled_Changed(object sender, RoutedEventArgs e) =>
        Block.IsEnabled = ChkLoudness.IsChecked == true;

    private void RefreshStatus()
    {
        // Until Connect is called there is no callback, so the status text stays as it is.
        if (_status == null) return;
        // An exception thrown by the callback is swallowed, and the previous status text stays on
        // screen.
        try { TxtStatus.Text = _status(); } catch { }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _clear?.Invoke();
        RefreshStatus();
    }
}
