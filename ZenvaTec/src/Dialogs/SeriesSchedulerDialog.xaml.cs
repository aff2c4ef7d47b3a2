/*
 * Turns a folder of episodes into one-off scheduled events. Browse_Click collects the folder's
 * supported media files (not its subfolders), sorted by name, ignoring case. Ok_Click walks
 * forward day by day from the first date and gives the next episode to each date whose weekday is
 * ticked, until every episode has a date. The events are left in GeneratedEvents.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Una serie: un episodio por día de emisión, a la misma hora, tomados en orden de una carpeta.
/// Cada episodio queda como un evento de una sola vez en su fecha.
/// </summary>
public partial class SeriesSchedulerDialog : Window
{
    /// <summary>
    /// Replaced on each browse, so only the last chosen folder counts.
    /// </summary>
    private List<string> _episodes = new();

    public List<ScheduledEvent> GeneratedEvents { get; } = new();

    public SeriesSchedulerDialog()
    {
        InitializeComponent();
        DateFirst.SelectedDate = DateTime.Today;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta de los episodios" };
        if (dlg.ShowDialog(this) != true) return;
        TxtFolder.Text = dlg.FolderName;
        // Only the chosen folder itself is searched. Name order sets the episode order.
        _episodes = Directory.GetFiles(dlg.FolderName)
            .Where(MediaTypeDetector.IsSupportedMedia)
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        TxtCount.Text = _episodes.Count == 1 ? "1 episodio" : $"{_episodes.Count} episodios";
        // The folder name becomes the series name only when no name has been typed.
        if (TxtName.Text.Trim().Length == 0) TxtName.Text = Path.GetFileName(dlg.FolderName);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var days = DaysPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
            .Select(c => Enum.Parse<DayOfWeek>((string)c.Tag)).ToHashSet();
        bool timeOk = TimeSpan.TryParseExact(TxtTime.Text.Trim(), @"h\:mm", CultureInfo.InvariantCulture, out var time);
        string error = _episodes.Count == 0 ? "Elige una carpeta con episodios."
            : !timeOk ? "Escribe la hora como 20:00."
            : days.Count == 0 ? "Marca al menos un día."
            : DateFirst.SelectedDate is null ? "Elige la fecha del primer episodio."
            : "";
        if (error.Length > 0)
        {
            TxtError.Text = error;
            TxtError.Visibility = Visibility.Visible;
            return;
        }

        // An empty name falls back to "Serie".
        string name = TxtName.Text.Trim().Length > 0 ? TxtName.Text.Trim() : "Serie";
        var date = DateFirst.SelectedDate!.Value.Date;
        // The date moves forward every pass, but i moves only when an episode is placed. The loop
        // always ends, because at least one day is ticked. Starting on a Monday with Monday and
        // Wednesday ticked, 3 episodes fall on Monday, Wednesday and the next Monday.
        for (int i = 0; i < _episodes.Count; date = date.AddDays(1))
        {
            if (!days.Contains(date.DayOfWeek)) continue;
            GeneratedEvents.Add(new ScheduledEvent
            {
                Name = $"{name} · {i + 1}: {Path.GetFileNameWithoutExtension(_episodes[i])}",
                Type = EventType.SingleFile,
                EntryMode = EventEntryMode.WaitForTrackEnd,
                TargetPath = _episodes[i],
                TriggerTime = time,
                IsRecurring = false,
                SpecificDate = date,
                IsEnabled = true,
            });
            i++;
        }
        DialogResult = true;
    }
}
