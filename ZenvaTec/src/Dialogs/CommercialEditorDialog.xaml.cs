/*
 * Creates or edits a commercial break. The constructor fills the controls from an existing
 * schedule, or from a new CommercialBreak set to 12:00 with every day ticked. The spots are kept
 * in _spots in play order. Adding, moving and removing change that list in place, and each added
 * file gets its duration from MetadataService. Ok_Click checks the input, renumbers the spots by
 * position, and publishes the time, days and play mode both in the public properties and in a new
 * Result break.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Crea o edita una pauta: sus datos, sus horas y días, y sus cuñas con la duración leída de cada
/// archivo. El resultado queda en <see cref="Result"/> y en las propiedades de la programación.
/// </summary>
public partial class CommercialEditorDialog : Window
{
    /// <summary>
    /// Reads the duration of each spot file as it is added.
    /// </summary>
    private readonly MetadataService _metadata;
    /// <summary>
    /// The list order is the play order. SortOrder is rewritten from it only when OK is pressed.
    /// </summary>
    private readonly List<CommercialSpot> _spots = new();

    /// <summary>
    /// Stays null unless OK passed validation.
    /// </summary>
    public CommercialBreak? Result { get; private set; }
    public TimeSpan ScheduleTime { get; private set; }
    public List<DayOfWeek> ScheduleDays { get; private set; } = new();
    public CommercialPlayMode PlayMode { get; private set; }

    public CommercialEditorDialog(MetadataService metadata, ScheduledCommercial? existing = null)
    {
        InitializeComponent();
        _metadata = metadata;
        var b = existing?.Break ?? new CommercialBreak();
        TxtName.Text = b.Name;
        TxtClient.Text = b.Client;
        // Written as hh:mm. Ok_Click parses h:mm, which also accepts a leading zero, so "09:30"
        // reads back as 9:30.
        TxtTime.Text = (existing?.TriggerTime ?? TimeSpan.FromHours(12)).ToString(@"hh\:mm");
        TxtExtraTimes.Text = b.ExtraTimes;
        DateStart.SelectedDate = b.StartDate;
        DateEnd.SelectedDate = b.EndDate;
        // The schedule's own flag wins over the break's.
        ChkEnabled.IsChecked = existing?.IsEnabled ?? b.IsEnabled;
        TxtRewind.Text = b.RewindSeconds.ToString();
        // No days (null) means every day.
        var days = existing?.Days;
        // Each box's Tag holds a DayOfWeek name. With a null or empty day list, all seven boxes
        // are ticked.
        foreach (var box in DaysPanel.Children.OfType<CheckBox>())
            box.IsChecked = days == null || days.Count == 0 || days.Contains(Enum.Parse<DayOfWeek>((string)box.Tag));
        EditorFields.Select(CboPlayMode, (existing?.PlayMode ?? CommercialPlayMode.All).ToString());
        EditorFields.Select(CboAfter, b.AfterBreak.ToString());
        // SortOrder is applied once here. After that, only list position counts.
        _spots.AddRange(b.Spots.OrderBy(s => s.SortOrder));
        ShowSpots();
    }

    private void ShowSpots()
    {
        // Setting the source to null first makes the ListBox rebind, because a plain List raises
        // no change events.
        LstSpots.ItemsSource = null;
        LstSpots.ItemsSource = _spots;
        // The total is the sum of the spot durations in seconds. Spots of 30 s and 45 s show 2
        // cuñas with 75 s formatted.
        TxtTotal.Text = $"{_spots.Count} cuñas · {TimeFormatter.FormatDuration(TimeSpan.FromSeconds(_spots.Sum(s => s.Duration)))}";
    }

    private void AddSpots_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Cuñas", Multiselect = true, Filter = "Audio y video|*.mp3;*.wav;*.wma;*.m4a;*.aac;*.flac;*.mp4;*.mov;*.mkv|Todos|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var file in dlg.FileNames)
        {
            var meta = _metadata.Read(file);
            // Each new spot takes the client typed at the moment of adding. Changing the client
            // later does not update spots already added.
            _spots.Add(new CommercialSpot { FilePath = file, Duration = meta.Duration.TotalSeconds, Client = TxtClient.Text.Trim() });
        }
        ShowSpots();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int delta)
    {
        // With no selection, i is -1 and nothing moves. Moving the first row up gives j = -1, and
        // moving the last row down gives j = Count, so both are ignored.
        int i = LstSpots.SelectedIndex, j = i + delta;
        if (i < 0 || j < 0 || j >= _spots.Count) return;
        (_spots[i], _spots[j]) = (_spots[j], _spots[i]);
        ShowSpots();
        // The moved spot stays selected, so repeated clicks keep moving it.
        LstSpots.SelectedIndex = j;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (LstSpots.SelectedItem is CommercialSpot spot) { _spots.Remove(spot); ShowSpots(); }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var days = DaysPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
            .Select(c => Enum.Parse<DayOfWeek>((string)c.Tag)).ToList();
        // h:mm with invariant culture: "9:05" and "12:00" pass, "12" and "12.00" fail.
        bool timeOk = TimeSpan.TryParseExact(TxtTime.Text.Trim(), @"h\:mm", CultureInfo.InvariantCulture, out var time);
        // Any whole number from 0 to 30 inclusive passes.
        bool rewindOk = int.TryParse(TxtRewind.Text.Trim(), out var rewind) && rewind is >= 0 and <= 30;
        // Only the first failing check is shown, in this order: name, time, days, spots, rewind.
        string error = TxtName.Text.Trim().Length == 0 ? "Escribe el nombre de la pauta."
            : !timeOk ? "Escribe la hora como 12:00."
            : days.Count == 0 ? "Marca al menos un día."
            : _spots.Count == 0 ? "Agrega al menos una cuña."
            : !rewindOk ? "Segundos antes de cortar: de 0 a 30."
            : "";
        if (error.Length > 0)
        {
            TxtError.Text = error;
            TxtError.Visibility = Visibility.Visible;
            return;
        }

        // Spots are renumbered 0, 1, 2… from list order. This also changes the spot objects that
        // came from an existing break.
        for (int i = 0; i < _spots.Count; i++) _spots[i].SortOrder = i;
        ScheduleTime = time;
        ScheduleDays = days;
        PlayMode = Enum.Parse<CommercialPlayMode>(EditorFields.Value(CboPlayMode, nameof(CommercialPlayMode.All)));
        // Spots is a new list but holds the same spot objects. TotalDuration is stored as a sum in
        // seconds. Time, days and play mode are stored in the break as well as in the dialog
        // properties.
        Result = new CommercialBreak
        {
            Name = TxtName.Text.Trim(),
            Client = TxtClient.Text.Trim(),
            ExtraTimes = TxtExtraTimes.Text.Trim(),
            StartDate = DateStart.SelectedDate,
            EndDate = DateEnd.SelectedDate,
            IsEnabled = ChkEnabled.IsChecked == true,
            Spots = _spots.ToList(),
            TotalDuration = _spots.Sum(s => s.Duration),
            AfterBreak = Enum.Parse<AfterBreak>(EditorFields.Value(CboAfter, nameof(AfterBreak.ContinueWhereItWas))),
            RewindSeconds = rewind,
            TriggerTime = time,
            Days = days,
            PlayMode = PlayMode,
        };
        DialogResult = true;
    }
}
