/*
 * A WPF modal window that edits one ScheduledEvent in place. The constructor fills the controls
 * from the event, and the player and saved-break lists are filled later on Loaded, because
 * AuxPlayers and SavedBreaks are init-only and are only assigned after the constructor returns.
 * Every selection or click handler goes through UpdateVisibility, which sets labels and visibility
 * for the selected type and then applies the break rules and the AUX rules in that order.
 * Save_Click checks the inputs one by one and stops at the first problem. Only once every check
 * passes does it write all fields back to the same instance, expose it as Result and set
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Crea o edita una entrada del programa: cuándo suena, qué, y con qué entrada/salida.
/// </summary>
public partial class EventEditorDialog : Window
{
    /// <summary>
    /// The event shown in the dialog. Only Save_Click writes to it, so closing without saving
    /// leaves the caller's instance as it was.
    /// </summary>
    private readonly ScheduledEvent _editing;
    /// <summary>
    /// True only when the parameterless constructor is used. It enables the per-type defaults in
    /// Type_Changed and the reset of LastExecuted on save.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// TargetPath as it was when the dialog opened. Save_Click compares against it to decide
    /// whether the random-folder history is kept.
    /// </summary>
    private readonly string _previousTarget;

    /// <summary>
    /// Monday to Friday. Used both for the default days of a new event and for the weekdays button.
    /// </summary>
    private static readonly DayOfWeek[] Weekdays =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];

    /// <summary>Los eventos nuevos se crean como playlist a las 8:00, de lunes a viernes.</summary>
    public EventEditorDialog()
        : this(new ScheduledEvent
        {
            Name = "Nuevo evento", TriggerTime = new TimeSpan(8, 0, 0), Type = EventType.Playlist,
            IsRecurring = true, IsEnabled = true, Days = [.. Weekdays]
        }, isNew: true)
    { }

    /// <summary>
    /// Edits the given event itself; on save its fields are overwritten and the same object is
    /// returned as Result.
    /// </summary>
    public EventEditorDialog(ScheduledEvent ev) : this(ev, isNew: false) { }

    /// <summary>
    /// Pairs whose Id is stored in ScheduledEvent.Player; an empty Player means the main playlist.
    /// Read only in FillPlayers, which runs on Loaded.
    /// </summary>
    public IReadOnlyList<(string Id, string Name)> AuxPlayers { get; init; } = [];
    public IReadOnlyList<CommercialBreak> SavedBreaks { get; init; } = [];

    /// <summary>
    /// Type tags still offered when an AUX player is selected. They are compared against the string
    /// Tag of each CmbType item.
    /// </summary>
    private static readonly string[] AuxTypes =
        ["Playlist", "SingleFile", "Jingle", "Files", "RandomFolder", "AuxStop"];

    /// <summary>
    /// InitializeComponent must come first so the controls exist. AddLegacyType runs before
    /// LoadFromEvent so that a Jingle event can find its matching type item.
    /// </summary>
    private EventEditorDialog(ScheduledEvent ev, bool isNew)
    {
        InitializeComponent();
        DialogHelper.AutoSize(this, widthFraction: 0.35, heightFraction: 0.65,
            minWidth: 460, minHeight: 420, maxWidth: 760, maxHeight: 760);
        _editing = ev;
        _isNew = isNew;
        _previousTarget = ev.TargetPath;
        AddLegacyType(ev.Type);
        LoadFromEvent();
    }

    /// <summary>
    /// Tag of the selected player item. It is "" for the main playlist item and also when nothing
    /// is selected.
    /// </summary>
    private string SelectedPlayer => CmbPlayer.SelectedItem is ComboBoxItem item ? item.Tag as string ?? "" : "";
    private bool IsAux => SelectedPlayer.Length > 0;

    /// <summary>
    /// Rebuilds the player list; the first item is always the main playlist with an empty tag.
    /// </summary>
    private void FillPlayers()
    {
        CmbPlayer.Items.Clear();
        CmbPlayer.Items.Add(new ComboBoxItem { Content = "Playlist", Tag = "" });
        foreach (var (id, name) in AuxPlayers)
            CmbPlayer.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        // Si el evento apunta a un AUX que ya no existe, no desaparece en silencio.
        if (_editing.TargetsAux && AuxPlayers.All(a => a.Id != _editing.Player))
            CmbPlayer.Items.Add(new ComboBoxItem { Content = "AUX borrado", Tag = _editing.Player });

        // Selects the item whose Tag equals the event's Player, falling back to the first item.
        // For example, Player "" matches the main playlist item.
        CmbPlayer.SelectedItem = CmbPlayer.Items.OfType<ComboBoxItem>()
                                     .FirstOrDefault(i => (string?)i.Tag == _editing.Player)
                                 ?? CmbPlayer.Items[0];
        // Sin AUX no hay nada donde elegir: el bloque no se muestra.
        PlayerBlock.Visibility = CmbPlayer.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Refreshes the layout so it matches the player chosen here.
        UpdateVisibility();
    }

    private void Player_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window is loaded, when the list has not been
        // filled yet.
        if (!IsLoaded) return;
        UpdateVisibility();
    }

    /// <summary>
    /// Applies the AUX rules last, overriding what the type rules set: it hides the types that
    /// don't fit the player, resets an invalid type, and replaces the end and type hints.
    /// </summary>
    private void UpdateAuxVisibility(string? type)
    {
        // Selection events can fire while XAML is still being built, before CmbPlayer is assigned.
        if (CmbPlayer == null) return;
        var aux = IsAux;
        foreach (var item in CmbType.Items.OfType<ComboBoxItem>())
        {
            var tag = (string?)item.Tag;
            // With an AUX player only the AuxTypes items stay visible; with the main playlist
            // every item except AuxStop is shown.
            item.Visibility = Show(aux ? AuxTypes.Contains(tag) : tag != "AuxStop");
        }
        // && binds tighter than ||. A type not allowed for the current player, such as Files on an
        // AUX or AuxStop on the main playlist, sends the selection back to the first item.
        if (aux && !AuxTypes.Contains(type) || (!aux && type == "AuxStop"))
            CmbType.SelectedIndex = 0;
        else if (aux)
        {
            // En el AUX no se vuelve a nada, así que no se ofrece «Al terminar».
            AfterBlock.Visibility = Visibility.Collapsed;
            TxtEndHint.Text = "A esa hora el AUX se detiene con Fade.";
            TxtTypeHint.Text = type == "AuxStop" ? "Detiene el AUX (con Fade si lo eliges abajo)." :
                "Pasa a ser la lista del AUX y suena desde el principio.";
            TxtTypeHint.Visibility = Visibility.Visible;
        }
        else
        {
            // A esa hora regresa la playlist que estaba sonando, donde iba.
            TxtEndHint.Text = "A esa hora se funde y vuelve la playlist que sonaba antes, donde iba.";
        }
    }

    /// <summary>
    /// Types that interrupt what is playing and then return. They decide whether «Al terminar» is
    /// offered and which generic hint is shown.
    /// </summary>
    private static bool IsBreakType(string? type) => type is "SingleFile" or "Jingle" or "Files"
        or "PlaylistBreak" or "CommercialBlock" or "TimeAnnouncement" or "RandomFolder" or "WeatherAnnouncement";

    /// <summary>
    /// TimeAnnouncement, RandomFolder and WeatherAnnouncement are also break types. Listing them
    /// before the IsBreakType arm gives them their own text, or none at all.
    /// </summary>
    private static string TypeHint(string? type) => type switch
    {
        "Playlist" => "Reemplaza la playlist que suena. Con «Hasta las», a esa hora vuelve la anterior donde iba.",
        "TimeAnnouncement" => "",
        "RandomFolder" => "Suena un archivo al azar de la carpeta (y subcarpetas), sin repetir hasta que sonaron todos; luego vuelve a la playlist.",
        "WeatherAnnouncement" => "Dice temperatura y humedad. La ciudad, la frase y la voz se eligen en Reproducción → Ajustes del clima.",
        _ when IsBreakType(type) => "Interrumpe lo que suena; al terminar vuelve a la playlist (ver «Al terminar»).",
        _ => ""
    };

    /// <summary>«A esa hora suena…»: una tanda ya guardada o una a mano. Se busca por id: dos
    /// tandas se pueden llamar igual.</summary>
    private void FillSavedBreaks()
    {
        // A null Tag marks the choice of typing a file or .m3u path instead of using a saved
        // break.
        CmbSavedBreak.Items.Clear();
        CmbSavedBreak.Items.Add(new ComboBoxItem { Content = "(un archivo o un .m3u, abajo)", Tag = null });
        // Items are sorted by name, but each Tag holds the break's numeric Id, which is what gets
        // stored.
        foreach (var b in SavedBreaks.OrderBy(b => b.Name))
            CmbSavedBreak.Items.Add(new ComboBoxItem { Content = $"{b.Name} ({b.Spots.Count} cuñas)", Tag = b.Id });
        // Reads the id from a target such as "tanda:42", which gives 42; the prefix is matched
        // ignoring case. A non-numeric suffix or any other target gives null.
        var chosen = _editing.TargetPath.StartsWith("tanda:", StringComparison.OrdinalIgnoreCase) &&
                     long.TryParse(_editing.TargetPath["tanda:".Length..], out var id) ? id : (long?)null;
        // The placeholder's null Tag never matches, so index 0 stays selected when the stored id
        // is not among SavedBreaks.
        CmbSavedBreak.SelectedItem = CmbSavedBreak.Items.OfType<ComboBoxItem>()
                                         .FirstOrDefault(i => i.Tag is long l && l == chosen)
                                     ?? CmbSavedBreak.Items[0];
        // Una tanda borrada deja el evento apuntando a nada: se avisa.
        if (chosen != null && CmbSavedBreak.SelectedIndex == 0)
            TxtTypeHint.Text = "La tanda guardada que tenía este evento ya no existe: elige otra.";
    }

    /// <summary>
    /// Null while the placeholder item is selected; otherwise the saved break's Id.
    /// </summary>
    private long? SelectedSavedBreak =>
        (CmbSavedBreak.SelectedItem as ComboBoxItem)?.Tag as long?;

    /// <summary>
    /// There is no IsLoaded check here; UpdateVisibility returns by itself until the XAML tree is
    /// ready.
    /// </summary>
    private void SavedBreak_Changed(object sender, SelectionChangedEventArgs e) => UpdateVisibility();

    /// <summary>
    /// Runs after LoadFromEvent has copied TargetPath into TxtTarget, and replaces that text when
    /// the target is a saved break or a file list.
    /// </summary>
    private void LoadBreakOptions()
    {
        if (_editing.TargetPath.StartsWith("tanda:", StringComparison.OrdinalIgnoreCase))
            // La tanda guardada se elige en su lista, no como archivo.
            TxtTarget.Text = "";
        else if (_editing.Type == EventType.Files)
            TxtTarget.Text = string.Join(Environment.NewLine, _editing.TargetFiles());
        // Matches the stored AfterEvent by its enum name, falling back to the first option.
        CmbAfter.SelectedItem = CmbAfter.Items.OfType<ComboBoxItem>()
                                    .FirstOrDefault(i => (string?)i.Tag == _editing.AfterEvent.ToString())
                                ?? CmbAfter.Items[0];
        TxtRewind.Text = _editing.RewindSeconds.ToString();
        // The saved-break list needs SavedBreaks, which is only set after construction, so it is
        // filled on Loaded. This handler is registered after the FillPlayers one.
        Loaded += (_, _) =>
        {
            FillSavedBreaks();
            UpdateVisibility();
        };
    }

    private void UpdateBreakVisibility(string? type)
    {
        // «Archivos» va uno por renglón: el cuadro crece y se desplaza.
        var cut = type == "Files";
        // For Files the box accepts Enter, has a minimum height of 72 and scrolls; every other
        // type gets a single line.
        TxtTarget.AcceptsReturn = cut;
        TxtTarget.MinHeight = cut ? 72 : 0;
        TxtTarget.VerticalScrollBarVisibility = cut ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

        var breakWithSaved = type == "CommercialBlock";
        // The saved-break chooser appears only for CommercialBlock, and only if at least one saved
        // break exists besides the placeholder.
        SavedBreakBlock.Visibility = breakWithSaved && CmbSavedBreak.Items.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
        // When a saved break is chosen, the typed target is ignored, so its label and the box's
        // container are hidden.
        var usingSaved = breakWithSaved && SelectedSavedBreak != null;
        LblTarget.Visibility = usingSaved ? Visibility.Collapsed : Visibility.Visible;
        ((FrameworkElement)TxtTarget.Parent).Visibility = LblTarget.Visibility;
        AfterBlock.Visibility = IsBreakType(type) || type == "Playlist" ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the missing-break warning from FillSavedBreaks. It is kept only while the type is
        // CommercialBlock, the placeholder is still selected and the warning text is present; any
        // other case gets the normal hint.
        if (!breakWithSaved || CmbSavedBreak.SelectedIndex != 0 ||
            !TxtTypeHint.Text.StartsWith("La tanda guardada"))
            TxtTypeHint.Text = TypeHint(type);
        TxtTypeHint.Visibility = TxtTypeHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns an error message, or null when the input is acceptable. target stays null unless a
    /// saved break is chosen or the type is Files. The rewind range of 0 to 30 is checked for every
    /// type, even when its block is hidden.
    /// </summary>
    private string? ReadBreakOptions(string? type, out string? target, out AfterBreak after, out int rewind)
    {
        target = null;
        // AfterBreak is parsed from the selected option's Tag, even when AfterBlock is hidden.
        after = Enum.Parse<AfterBreak>((string)((ComboBoxItem)CmbAfter.SelectedItem).Tag!);
        if (!int.TryParse(TxtRewind.Text.Trim(), out rewind) || rewind is < 0 or > 30)
            return "Retroceder al volver: entre 0 y 30 segundos.";
        if (type == "CommercialBlock" && SelectedSavedBreak is { } id)
            target = $"tanda:{id}";
        else if (type == "Files")
        {
            // Splits on line breaks and also on '|', then strips spaces and quotes. For example,
            // "\"a.mp3\"\r\n\r\nb.mp3" becomes a.mp3 and b.mp3, stored as "a.mp3|b.mp3".
            var files = TxtTarget.Text.Split(['\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Trim('"')).Where(p => p.Length > 0).ToList();
            if (files.Count == 0) return "Agrega al menos un archivo.";
            target = string.Join("|", files);
        }
        return null;
    }

    /// <summary>«Examinar» de «Archivos»: los archivos elegidos se agregan al final de la lista.</summary>
    private void AppendFiles(IEnumerable<string> files)
    {
        // Trailing whitespace is trimmed first so appended files don't leave an empty line in
        // between.
        var existing = TxtTarget.Text.TrimEnd();
        TxtTarget.Text = (existing.Length > 0 ? existing + Environment.NewLine : "") + string.Join(Environment.NewLine, files);
    }

    /// <summary>
    /// Set only by Save_Click, to the same instance that was edited.
    /// </summary>
    public ScheduledEvent Result { get; private set; } = null!;

    /// <summary>
    /// Sunday first, so each index equals the DayOfWeek value: 0 is Sunday and 6 is Saturday.
    /// </summary>
    private CheckBox[] DayBoxes => [ChkSun, ChkMon, ChkTue, ChkWed, ChkThu, ChkFri, ChkSat];

    /// <summary>
    /// Falls back to "Playlist" when nothing is selected or the Tag is null.
    /// </summary>
    private string SelectedType => CmbType.SelectedItem is ComboBoxItem item
        ? item.Tag?.ToString() ?? nameof(EventType.Playlist)
        : nameof(EventType.Playlist);

    /// <summary>
    /// Un evento que todavía tiene el valor antiguo «Jingle» se muestra tal cual: el editor no lo
    /// cambia al guardar.
    /// </summary>
    private void AddLegacyType(EventType type)
    {
        // Retags the second type item as "Jingle". The tag match in LoadFromEvent then selects it,
        // and Enum.Parse in Save_Click writes Jingle back.
        if (type == EventType.Jingle)
            ((ComboBoxItem)CmbType.Items[1]).Tag = nameof(EventType.Jingle);
    }

    /// <summary>
    /// Llena los controles con el evento que se edita o con el nuevo.
    /// </summary>
    private void LoadFromEvent()
    {
        TxtName.Text = _editing.Name;
        // Two-digit fields, for example 8 hours shows as "08". TimeSpan.Hours ignores whole days.
        TxtHour.Text = _editing.TriggerTime.Hours.ToString("D2");
        TxtMinute.Text = _editing.TriggerTime.Minutes.ToString("D2");

        ChkRepeat.IsChecked = _editing.RepeatEveryMinutes > 0;
        if (_editing.RepeatEveryMinutes > 0)
            TxtRepeat.Text = _editing.RepeatEveryMinutes.ToString();

        if (_editing.EndTime is { } end)
        {
            // Both pairs of end boxes get EndTime, because which pair is shown depends on the type
            // and on repeat.
            TxtEndHour.Text = TxtRepeatEndHour.Text = end.Hours.ToString("D2");
            TxtEndMinute.Text = TxtRepeatEndMinute.Text = end.Minutes.ToString("D2");
        }
        // «Hasta las» solo se marca si el evento no se repite.
        ChkEnd.IsChecked = _editing.EndTime.HasValue && _editing.RepeatEveryMinutes == 0;

        // Save_Click stores an empty path when the folder equals TimeAnnouncer.BundledFolder; here
        // FolderOr receives the stored path to fill the box.
        TxtTarget.Text = _editing.Type == EventType.TimeAnnouncement
            ? TimeAnnouncer.FolderOr(_editing.TargetPath) : _editing.TargetPath;
        TxtParameters.Text = _editing.Type == EventType.ExternalCommand ? _editing.Parameters : "";
        // The one checkbox means "also say the weather" for time announcements and "also say the
        // time" for every other type.
        ChkAlso.IsChecked = _editing.Type == EventType.TimeAnnouncement ? _editing.SaysWeather : _editing.SaysTime;
        // Milliseconds to seconds with up to two decimals, for example 1500 becomes "1.5" or "1,5"
        // depending on the current culture.
        TxtTransitionSeconds.Text = (_editing.TransitionDurationMs / 1000.0).ToString("0.##", CultureInfo.CurrentCulture);
        ChkEnabled.IsChecked = _editing.IsEnabled;

        var oneOff = !_editing.IsRecurring;
        RdoDate.IsChecked = oneOff;
        RdoDays.IsChecked = !oneOff;
        // A recurring event still gets today's date so the picker has a value if the user switches
        // to a single date.
        DateOnce.SelectedDate = _editing.SpecificDate ?? DateTime.Today;

        // Ticks each box whose index, cast to DayOfWeek, is in Days.
        for (var d = 0; d < 7; d++)
            DayBoxes[d].IsChecked = _editing.Days.Contains((DayOfWeek)d);

        // Matches by enum name, which is why the Jingle retag has to happen beforehand; otherwise
        // it falls back to the first item.
        CmbType.SelectedItem = CmbType.Items.OfType<ComboBoxItem>()
                                   .FirstOrDefault(i => (string?)i.Tag == _editing.Type.ToString())
                               ?? CmbType.Items[0];
        CmbEntryMode.SelectedItem = CmbEntryMode.Items.OfType<ComboBoxItem>()
                                        .FirstOrDefault(i => (string?)i.Tag == _editing.EntryMode.ToString())
                                    ?? CmbEntryMode.Items[0];
        // Deferred because AuxPlayers is only assigned after the constructor returns.
        Loaded += (_, _) => FillPlayers();
        LoadBreakOptions();
        UpdateVisibility();
    }

    private void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the initial selection made in LoadFromEvent, so an event being loaded keeps its
        // stored settings.
        if (!IsLoaded) return;
        // Defaults apply only to new events, and a name is replaced only while it is still the
        // default "Nuevo evento".
        if (_isNew && SelectedType == nameof(EventType.TimeAnnouncement))
        {
            // Suena al terminar la pieza: es la forma de no cortar la canción para decir la hora.
            SelectEntryMode(nameof(EventEntryMode.WaitForTrackEnd));
            ChkRepeat.IsChecked = true;
            if (TxtName.Text == "Nuevo evento") TxtName.Text = "Hora certera";
            if (string.IsNullOrWhiteSpace(TxtTarget.Text))
                TxtTarget.Text = TimeAnnouncer.BundledFolder;
        }
        else if (_isNew && SelectedType == nameof(EventType.WeatherAnnouncement))
        {
            SelectEntryMode(nameof(EventEntryMode.WaitForTrackEnd));
            ChkRepeat.IsChecked = true;
            // Weather defaults to repeating every 60 minutes; the time announcement keeps whatever
            // is in TxtRepeat.
            TxtRepeat.Text = "60";
            if (TxtName.Text == "Nuevo evento") TxtName.Text = "Clima";
        }
        else if (_isNew && SelectedType == nameof(EventType.RandomFolder) && TxtName.Text == "Nuevo evento")
            TxtName.Text = "Al azar";
        UpdateVisibility();
    }

    private void EntryMode_Changed(object sender, SelectionChangedEventArgs e) => UpdateVisibility();

    private void Repeat_Click(object sender, RoutedEventArgs e) => UpdateVisibility();

    private void When_Click(object sender, RoutedEventArgs e) => UpdateVisibility();

    /// <summary>
    /// First throws if no item has the tag, so the XAML must contain an entry mode for each tag
    /// passed here.
    /// </summary>
    private void SelectEntryMode(string tag) =>
        CmbEntryMode.SelectedItem = CmbEntryMode.Items.OfType<ComboBoxItem>()
            .First(i => (string?)i.Tag == tag);

    /// <summary>
    /// The single place that derives the layout from the type, player, repeat, date and entry-mode
    /// controls. It applies the type rules first, then UpdateBreakVisibility, then
    /// UpdateAuxVisibility.
    /// </summary>
    private void UpdateVisibility()
    {
        // El SelectionChanged inicial puede llegar antes de que el árbol XAML esté listo.
        if (LblTarget is null) return;

        var type = SelectedType;
        // The main-playlist Playlist type, or any AUX type except AuxStop, has an «until» end time
        // instead of repeats. For example, Files on an AUX counts as noTarget, while Files on the
        // main playlist does not.
        var noTarget = type == nameof(EventType.Playlist) || (IsAux && type != "AuxStop");
        LblTarget.Text = type switch
        {
            nameof(EventType.Playlist) or nameof(EventType.PlaylistBreak) => "Playlist (.m3u)",
            nameof(EventType.CommercialBlock) => "Archivo de la tanda o playlist de tanda (.m3u)",
            nameof(EventType.Files) => "Archivos de audio o video (uno por renglón, en el orden en que suenan)",
            nameof(EventType.TimeAnnouncement) => "Carpeta con las voces",
            nameof(EventType.RandomFolder) => "Carpeta (con sus subcarpetas)",
            nameof(EventType.ExternalCommand) => "Programa (.exe, .bat, .cmd)",
            _ => "Archivo de audio o video"
        };
        UpdateBreakVisibility(type);
        TxtTargetHint.Text = type == nameof(EventType.TimeAnnouncement)
            ? "Una voz por hora y una por minuto, como los paquetes de hora certera: hr_00 … hr_23 y min_00 … min_59 (también sirven HRS05, hora5, MIN30, 30min). Dice la hora del momento en que suena." : "";
        TxtTargetHint.Visibility = TxtTargetHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ArgumentsBlock.Visibility = Show(type == nameof(EventType.ExternalCommand));
        // Weather and AuxStop use no file, so the target row is hidden for them.
        LblTarget.Visibility = TargetRow.Visibility = Show(type != nameof(EventType.WeatherAnnouncement) && type != "AuxStop");
        BtnBrowse.Content = type is nameof(EventType.TimeAnnouncement) or nameof(EventType.RandomFolder)
            ? "Elegir carpeta…" : "Examinar…";
        ChkAlso.Visibility = Show(type is nameof(EventType.TimeAnnouncement) or nameof(EventType.WeatherAnnouncement));
        ChkAlso.Content = type == nameof(EventType.TimeAnnouncement)
            ? "Después de la hora, dice el clima" : "Antes del clima, dice la hora";

        EndBlock.Visibility = Show(noTarget);
        RepeatBlock.Visibility = Show(!noTarget);
        // The repeat interval and its end time can only be edited while repeat is checked.
        TxtRepeat.IsEnabled = TxtRepeatEndHour.IsEnabled = TxtRepeatEndMinute.IsEnabled =
            ChkRepeat.IsChecked == true;
        DaysBlock.Visibility = Show(RdoDays.IsChecked == true);
        DateOnce.Visibility = Show(RdoDate.IsChecked == true);
        // The fade settings apply only to the FadeOutThenStart entry mode.
        FadeBlock.Visibility = Show(CmbEntryMode.SelectedItem is ComboBoxItem { Tag: "FadeOutThenStart" });
        UpdateAuxVisibility(type);
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void AllDays_Click(object sender, RoutedEventArgs e)
    {
        foreach (var box in DayBoxes) box.IsChecked = true;
    }

    private void Weekdays_Click(object sender, RoutedEventArgs e)
    {
        for (var d = 0; d < 7; d++)
            DayBoxes[d].IsChecked = Weekdays.Contains((DayOfWeek)d);
    }

    /// <summary>
    /// Time announcements and random folders pick a folder, Files appends several files, and every
    /// other type replaces the box with one file.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedType == nameof(EventType.TimeAnnouncement))
        {
            var folderDialog = new OpenFolderDialog { Title = "Carpeta con las voces de la hora" };
            if (folderDialog.ShowDialog(this) == true) TxtTarget.Text = folderDialog.FolderName;
            return;
        }
        if (SelectedType == nameof(EventType.RandomFolder))
        {
            var folderDialog = new OpenFolderDialog { Title = "Carpeta de la que sale un archivo al azar" };
            if (folderDialog.ShowDialog(this) == true) TxtTarget.Text = folderDialog.FolderName;
            return;
        }

        var dialog = new OpenFileDialog();
        switch (SelectedType)
        {
            case nameof(EventType.Playlist):
            case nameof(EventType.PlaylistBreak):
                dialog.Filter = "Playlists|*.m3u;*.m3u8|Todos los archivos|*.*"; dialog.Title = "Elegir playlist";
                break;
            case nameof(EventType.CommercialBlock):
                dialog.Filter = "Playlists|*.m3u;*.m3u8|Audio y video|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma;*.ogg;*.mp4;*.mkv;*.mov;*.avi;*.ts;*.mxf|Todos los archivos|*.*";
                dialog.Title = "Elegir la tanda";
                break;
            case nameof(EventType.Files):
                dialog.Filter = "Audio y video|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma;*.ogg;*.mp4;*.mkv;*.mov;*.avi;*.ts;*.mxf|Todos los archivos|*.*";
                dialog.Title = "Agregar archivos al corte";
                dialog.Multiselect = true;
                // Files returns here because it appends the selection instead of falling through
                // to the single-file assignment below.
                if (dialog.ShowDialog(this) == true) AppendFiles(dialog.FileNames);
                return;
            case nameof(EventType.ExternalCommand):
                dialog.Filter = "Programas|*.exe;*.bat;*.cmd|Todos los archivos|*.*"; dialog.Title = "Elegir programa";
                break;
            default:
                dialog.Filter = "Audio y video|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma;*.ogg;*.mp4;*.mkv;*.mov;*.avi;*.ts;*.mxf|Todos los archivos|*.*";
                dialog.Title = "Elegir archivo";
                break;
        }

        if (dialog.ShowDialog(this) == true) TxtTarget.Text = dialog.FileName;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is shown and returns before anything is
    /// written. After every check passes, all fields of _editing are overwritten.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var type = SelectedType;

        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            Problem("Escribe un nombre."); return;
        }
        if (!TryTime(TxtHour, TxtMinute, out var start))
        {
            Problem("La hora no es válida (horas 0-23, minutos 0-59)."); return;
        }
        // A target is required unless a CommercialBlock uses a saved break, or the type is weather
        // or AuxStop. The message reuses the current label in lower case.
        if (!(type == nameof(EventType.CommercialBlock) && SelectedSavedBreak != null) &&
            !(type is nameof(EventType.WeatherAnnouncement) or "AuxStop") &&
            string.IsNullOrWhiteSpace(TxtTarget.Text))
        {
            Problem("Elige: " + LblTarget.Text.ToLowerInvariant() + "."); return;
        }

        // Must stay the same rule as in UpdateVisibility, so it reads the end block that was
        // actually on screen.
        var noTarget = type == nameof(EventType.Playlist) || (IsAux && type != "AuxStop");
        TimeSpan? end = null;
        var repeat = 0;
        if (noTarget)
        {
            if (ChkEnd.IsChecked == true)
            {
                if (!TryTime(TxtEndHour, TxtEndMinute, out var endTime))
                {
                    Problem("La hora de salida no es válida."); return;
                }
                // Only equality is rejected. An end earlier than the start is accepted, for
                // example from 22:00 until 02:00.
                if (endTime == start) { Problem("La hora de salida no puede ser igual a la de entrada."); return; }
                end = endTime;
            }
        }
        else if (ChkRepeat.IsChecked == true)
        {
            // Repeats must be between 5 and 720 minutes. An end equal to the start passes, and
            // only an earlier end is refused.
            if (!int.TryParse(TxtRepeat.Text, out repeat) || repeat is < 5 or > 720)
            {
                Problem("Repetir cada: entre 5 y 720 minutos."); return;
            }
            if (!TryTime(TxtRepeatEndHour, TxtRepeatEndMinute, out var until) || until < start)
            {
                Problem("«Hasta las» tiene que ser después de la hora de inicio."); return;
            }
            end = until;
        }

        var oneOff = RdoDate.IsChecked == true;
        var days = Enumerable.Range(0, 7).Where(d => DayBoxes[d].IsChecked == true)
                              .Select(d => (DayOfWeek)d).ToList();
        if (!oneOff && days.Count == 0)
        {
            Problem("Marca al menos un día."); return;
        }
        if (oneOff && DateOnce.SelectedDate == null)
        {
            Problem("Elige la fecha."); return;
        }
        // The dot is turned into a comma and parsed with Spanish rules, so "1.5" and "1,5" both
        // give 1.5 seconds. The accepted range is 0 to 30.
        if (!double.TryParse(TxtTransitionSeconds.Text.Replace('.', ','), NumberStyles.Float,
                CultureInfo.GetCultureInfo("es"), out var fade) || fade is < 0 or > 30)
        {
            Problem("Fade: de 0 a 30 s."); return;
        }
        if (type == nameof(EventType.TimeAnnouncement))
        {
            // Coverage reports how many hour and minute voices the folder has. No hour voices
            // blocks the save; a partial set only shows a notice.
            var (hours, minutes) = TimeAnnouncer.Coverage(TxtTarget.Text.Trim());
            if (hours == 0)
            {
                Problem("En esa carpeta no hay voces de horas (hr_00 … hr_23)."); return;
            }
            // Si faltan voces se avisa, sin impedir guardar.
            if (hours < 24 || minutes < 59)
                ThemedMessageBox.Show(this,
                    $"La carpeta tiene {hours} de 24 horas y {minutes} de 60 minutos.\n\n" +
                    "Donde falte una voz, ese momento se salta (o dice solo la hora).",
                    "Hora certera");
        }
        // A random folder must yield at least one file, otherwise the save is refused.
        if (type == nameof(EventType.RandomFolder) && RandomFolder.Files(TxtTarget.Text.Trim()).Count == 0)
        {
            Problem("Esa carpeta no existe o no tiene audio ni video."); return;
        }
        // Break options are read last, so their errors appear only after every other check has
        // passed.
        var breakError = ReadBreakOptions(type, out var breakTarget, out var after, out var rewind);
        if (breakError != null)
        {
            Problem(breakError);
            return;
        }

        _editing.Name = TxtName.Text.Trim();
        _editing.Player = SelectedPlayer;
        _editing.Type = Enum.Parse<EventType>(type);
        _editing.TargetPath = TxtTarget.Text.Trim();
        // The bundled folder is stored as an empty path rather than as its full location.
        if (type == nameof(EventType.TimeAnnouncement) &&
            string.Equals(_editing.TargetPath, TimeAnnouncer.BundledFolder, StringComparison.OrdinalIgnoreCase))
            _editing.TargetPath = "";
        _editing.Parameters = type switch
        {
            nameof(EventType.ExternalCommand) => TxtParameters.Text.Trim(),
            nameof(EventType.TimeAnnouncement) when ChkAlso.IsChecked == true => "clima",
            nameof(EventType.WeatherAnnouncement) when ChkAlso.IsChecked == true => "hora",
            _ => "",
        };
        // El clima y detener el AUX no usan archivo.
        if (type == nameof(EventType.WeatherAnnouncement) || type == "AuxStop")
            _editing.TargetPath = "";
        // The random-folder history survives only if the type is still RandomFolder and the folder
        // is the same, ignoring case. Changing the folder or the type clears it.
        if (type != nameof(EventType.RandomFolder) ||
            !string.Equals(_editing.TargetPath, _previousTarget, StringComparison.OrdinalIgnoreCase))
            // Lo ya sonado «al azar» era de otra carpeta: se empieza de nuevo.
            _editing.PlayedFromFolder.Clear();
        // Applied after the history check. It replaces the typed text with "tanda:<id>" or with
        // the pipe-joined file list.
        if (breakTarget != null) _editing.TargetPath = breakTarget;
        _editing.AfterEvent = after;
        _editing.RewindSeconds = rewind;
        _editing.TriggerTime = start;
        _editing.EndTime = end;
        _editing.RepeatEveryMinutes = repeat;
        _editing.IsRecurring = !oneOff;
        // A one-off event keeps only the date part, and its Days becomes that date's weekday, for
        // example a Wednesday gives [Wednesday].
        _editing.SpecificDate = oneOff ? DateOnce.SelectedDate!.Value.Date : null;
        _editing.Days = oneOff ? [DateOnce.SelectedDate!.Value.DayOfWeek] : days;
        _editing.EntryMode = Enum.Parse<EventEntryMode>(
            (string)((ComboBoxItem)CmbEntryMode.SelectedItem).Tag!);
        // Seconds to milliseconds, rounded, for example 1.25 gives 1250.
        _editing.TransitionDurationMs = (int)Math.Round(fade * 1000);
        _editing.IsEnabled = ChkEnabled.IsChecked == true;
        // «Se marcó ya en el programa de hoy y no sonó» no puede arrastrarse a una fecha nueva.
        if (_isNew || oneOff)
            _editing.LastExecuted = null;

        // Result is the same object the caller passed in, now modified.
        Result = _editing;
        DialogResult = true;
    }

    /// <summary>
    /// Horas 0-23 y minutos 0-59, cada uno en su cuadro.
    /// </summary>
    private static bool TryTime(TextBox hour, TextBox minute, out TimeSpan time)
    {
        time = default;
        // Each part is range-checked on its own, so "24" hours or "60" minutes fails.
        if (!int.TryParse(hour.Text, out var h) || h is < 0 or > 23) return false;
        if (!int.TryParse(minute.Text, out var m) || m is < 0 or > 59) return false;
        time = new TimeSpan(h, m, 0);
        return true;
    }

    /// <summary>
    /// Every validation failure is shown as a warning box; the dialog stays open so the user can
    /// correct it.
    /// </summary>
    private void Problem(string text) =>
        ThemedMessageBox.Show(this, text, "Revisa el evento", MessageBoxButton.OK, MessageBoxImage.Warning);
}
