/*
 * Shows an editable copy of the caller's AppSettings spread across navigable sections, and writes
 * changes back only when the user saves. The constructor wires section events and calls
 * LoadSettings, which fills the local controls and hands the same settings object to the section
 * controls. The navigation list shows one section panel at a time, and the search box hides
 * entries that do not match. Save_Click first checks the audio devices, the crossfade profiles and
 * the weather section, then writes every value into the settings object and closes with
 * DialogResult true. OnClosed reverts the weather section whenever the dialog closes without a
 * successful save.
 */
using Microsoft.Win32;
using System;
using ZenvaTec.Helpers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// The caller's settings object, changed in place: Save_Click writes to it only after all
    /// checks pass, although LoadSettings may already attach a new LoudnessSettings.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Device value and display label pairs; the "default" value is treated as a program-only
    /// choice and is left out of the Cue list.
    /// </summary>
    private readonly List<(string Value, string Label)> _audioDevices;
    /// <summary>
    /// Stays null until SetLicense is called, so License_Click does nothing before then.
    /// </summary>
    private Action? _openLicense;

    public SettingsDialog(AppSettings settings, List<(string Value, string Label)> audioDevices,
        HardwareInfo hardware, Func<Task> retestEncoders,
        Action<NowPlayingCaptionSettings>? testNowPlaying = null)
    {
        InitializeComponent();
        DialogHelper.AutoSize(this, 0.60, 0.75, minWidth: 720, minHeight: 480, maxWidth: 900, maxHeight: 620);
        _settings = settings;
        _audioDevices = audioDevices;
        if (testNowPlaying != null)
        {
            // The test handler is subscribed only when the caller supplies one.
            Sec_NowPlaying.TestRequested += testNowPlaying;
        }

        // Un cambio de resolución del programa limita la grabación.
        Sec_Video.ProgramResolutionChanged += Sec_Recording.LimitTo;
        // The resolution link is wired before the load, and LoadSettings also applies the starting
        // resolution itself.
        LoadSettings(hardware, retestEncoders);
        // This handler is attached after LoadSettings has set the slider, which is why
        // LoadSettings writes the volume label directly.
        SldVolume.ValueChanged += (_, _) => LblVolume.Text = $"{(int)SldVolume.Value}%";
        // Starts on the first navigation entry.
        Nav.SelectedIndex = 0;
    }

    public void SetWeather(WeatherService weather, Func<Task<string>> preview)
    {
        Sec_Weather.Load(_settings, weather, preview);
    }

    // La licencia vive en su propia sección.
    public void SetLicense(string detail, Action open)
    {
        TxtLicense.Text = detail;
        _openLicense = open;
    }

    public void SetLoudness(Func<string> status, Action clear)
    {
        Loudness.Connect(status, clear);
    }

    /// <summary>
    /// Write-only: the value is passed straight to the video section.
    /// </summary>
    public string ComposerStatus { set => Sec_Video.ComposerStatus = value; }

    public bool OutputsActive
    {
        set
        {
            Sec_Video.OutputsActive = value;
        }
    }

    private void LoadSettings(HardwareInfo hardware, Func<Task> retestEncoders)
    {
        TxtStationName.Text = _settings.StationName;
        // If the autostart state cannot be read, the checkbox is disabled, and ApplyAutostart
        // later skips it for that reason.
        try { ChkAutostart.IsChecked = AutostartHelper.IsEnabled(); }
        catch { ChkAutostart.IsEnabled = false; }

        SldVolume.Value = _settings.DefaultVolume;
        LblVolume.Text = $"{_settings.DefaultVolume}%";

        foreach (var m in PlayModes.All)
        {
            CboPlayMode.Items.Add(new ComboBoxItem
            {
                Content = PlayModes.Label(m),
                Tag = m,
                ToolTip = PlayModes.Hint(m)
            });
        }
        // Parse merges three stored fields into one mode; if the result is not in PlayModes.All,
        // the index is -1 and nothing is selected, so Save leaves PlayMode unchanged.
        CboPlayMode.SelectedIndex = Array.IndexOf(PlayModes.All, PlayModes.Parse(
            _settings.PlayMode, _settings.AutoMode, _settings.LoopPlaylist));
        ChkAutoLoad.IsChecked = _settings.AutoLoadLastPlaylist;

        TxtSilenceSeconds.Text = _settings.SilenceSeconds.ToString();
        TxtDuckDb.Text = _settings.DuckDb.ToString();
        EditorFields.Select(CboSilenceAction, _settings.SilenceAction);
        // The ??= means loading alone can give the settings a LoudnessSettings object, even if the
        // dialog is then cancelled.
        Loudness.Load(_settings.Loudness ??= new LoudnessSettings());
        XfMusic.Load(_settings.Crossfade.Music);
        XfSpot.Load(_settings.Crossfade.Spot);

        Sec_NowPlaying.Load(_settings);
        Sec_Recording.Load(_settings, hardware, retestEncoders);
        Sec_Video.Load(_settings, hardware);

        // La grabación queda limitada desde el principio a la resolución del programa.
        Sec_Recording.LimitTo(Sec_Video.ProgramResolution);

        ChkVmixEnabled.IsChecked = _settings.VmixEnabled;
        TxtVmixHost.Text = _settings.VmixHost;
        TxtVmixPort.Text = _settings.VmixPort.ToString();

        ChkLogging.IsChecked = _settings.EnableFileLogging;
        // An empty or whitespace path is shown as the default log file in the app data folder.
        TxtLogPath.Text = string.IsNullOrWhiteSpace(_settings.LogPath)
            ? Path.Combine(App.AppDataPath, "oximix.log")
            : _settings.LogPath;
        ChkErrorReports.IsChecked = _settings.SendErrorReports;

        // Cada combo se vacía antes de rellenarse.
        CboPgmAudioDevice.Items.Clear();
        // Each device becomes an item with Id and Description; the program device falls back to
        // "default" when none is saved.
        foreach (var d in _audioDevices)
            CboPgmAudioDevice.Items.Add(new { Id = d.Value, Description = d.Label });
        CboPgmAudioDevice.SelectedValue = _settings.PgmAudioDevice ?? "default";
        CboCueAudioDevice.Items.Clear();
        CboCueAudioDevice.Items.Add(new { Id = "", Description = "Sin Cue" });
        // The Cue list begins with an empty-Id "Sin Cue" entry, and the "default" device is left
        // out.
        foreach (var d in _audioDevices.Where(d => d.Value != "default"))
            CboCueAudioDevice.Items.Add(new { Id = d.Value, Description = d.Label });
        // Si la salida guardada ya no existe, queda «Sin Cue».
        CboCueAudioDevice.SelectedValue = _settings.CueAudioDevice ?? "";
        // A saved value that matches no item leaves SelectedIndex at -1, so this falls back to the
        // "Sin Cue" entry at index 0.
        if (CboCueAudioDevice.SelectedIndex < 0) CboCueAudioDevice.SelectedIndex = 0;
    }

    // ------------------------------------------------------------------
    // Navegación: caja de búsqueda y encabezado de sección
    // ------------------------------------------------------------------
    private static readonly Dictionary<string, string> Keywords = new()
    {
        ["General"] = "emisora nombre comprobante windows inicio",
        ["Audio"] = "salida program master máster cue auriculares volumen ducking silencio normalizar normalización sonoridad lufs nivel loudness r128",
        ["Playback"] = "modo auto manual loop repeat shuffle aleatorio playlist abrir última",
        ["Crossfade"] = "fade mezcla mezclar punto silencio jingle spot pistas cortas",
        ["NowPlaying"] = "rótulo banner título artista estás viendo películas series cine",
        ["Video"] = "resolución fps 1080 720 placa gpu decodificación composición modo pc",
        ["Recording"] = "grabación respaldo testigo ffmpeg codificador nvenc bitrate carpeta",
        ["Weather"] = "temperatura humedad ciudad voz clips",
        ["Vmix"] = "host puerto api",
        ["License"] = "pro free activar clave",
        ["Log"] = "registro archivo reportes errores"
    };

    /// <summary>
    /// Only ListBoxItem entries take part in navigation and search.
    /// </summary>
    private IEnumerable<ListBoxItem> NavItems => Nav.Items.OfType<ListBoxItem>();

    /// <summary>
    /// The panel is found by name from the Tag, e.g. Tag "Video" gives Sec_Video; the result is
    /// null when no such element exists.
    /// </summary>
    private FrameworkElement? SectionOf(ListBoxItem item) =>
        FindName("Sec_" + item.Tag) as FrameworkElement;

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection or a non-ListBoxItem leaves the sections as they are.
        if (Nav.SelectedItem is not ListBoxItem item) return;
        // Shows only the selected entry's panel and collapses the rest; entries without a panel
        // are skipped.
        foreach (var nav in NavItems)
            if (SectionOf(nav) is { } s)
                s.Visibility = ReferenceEquals(nav, item) ? Visibility.Visible : Visibility.Collapsed;
        TxtSectionTitle.Text = AutomationNameOf(item);
        Scroll.ScrollToTop();
    }

    // El nombre completo de cada sección vive como AutomationProperties.Name:
    // es lo que lee un lector de pantalla y el título de la sección.
    private static string AutomationNameOf(ListBoxItem item) =>
        System.Windows.Automation.AutomationProperties.GetName(item);

    /// <summary>
    /// Abre el panel en una sección concreta por su nombre o su Tag.
    /// </summary>
    public void ShowTab(string name)
    {
        // Aliases are mapped first, e.g. "Equipo" becomes "Video". The lookup then matches the
        // automation name or the Tag without regard to case, so "vMix" also finds a Tag of "Vmix".
        name = name switch { "Salidas" or "Equipo" => "Video", "Integración vMix" => "vMix", _ => name };
        var item = NavItems.FirstOrDefault(i =>
            string.Equals(AutomationNameOf(i), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals((string)i.Tag, name, StringComparison.OrdinalIgnoreCase));
        if (item == null) return;
        // The entry is forced visible in case the search filter had hidden it, so the selection
        // never lands on a collapsed entry.
        item.Visibility = Visibility.Visible;
        Nav.SelectedItem = item;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        var q = TxtSearch.Text.Trim();
        foreach (var item in NavItems)
        {
            // An empty query shows everything. Otherwise the text must appear in the entry's name
            // or its keyword string, e.g. "lufs" keeps only the Audio entry.
            bool match = q.Length == 0
                || AutomationNameOf(item).Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || Keywords[(string)item.Tag].Contains(q, StringComparison.CurrentCultureIgnoreCase);
            item.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
        }
        // If the current selection is missing or hidden, it moves to the first visible entry; when
        // nothing is visible, the current selection is kept.
        if (Nav.SelectedItem is not ListBoxItem cur || cur.Visibility != Visibility.Visible)
            Nav.SelectedItem = NavItems.FirstOrDefault(i => i.Visibility == Visibility.Visible)
                               ?? Nav.SelectedItem;
    }

    // ------------------------------------------------------------------
    // Guardar — de dos pasadas: leer todo, validar, y sólo entonces escribir.
    // ------------------------------------------------------------------
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Cue no puede ser la misma salida que va al aire.
        string pgmDev = CboPgmAudioDevice.SelectedValue as string ?? "default";
        // An empty Cue value means no Cue output, so the same-device check runs only when a Cue
        // device is chosen.
        string cueDev = CboCueAudioDevice.SelectedValue as string ?? "";
        if (cueDev != "" && AudioDevices.Same(cueDev, pgmDev))
        {
            Reject("Audio", "Cue es la misma salida que va al aire: lo que escuches saldría al aire. Elige otra salida o «Sin Cue».");
            return;
        }

        // Los perfiles se construyen y validan antes de escribir nada.
        var musicProfile = new CrossfadeProfile();
        var spotProfile = new CrossfadeProfile();
        // The ?? short-circuits: if the music profile reports a problem, the spot profile is not
        // checked, and only the first problem is shown.
        string? xfProblem = XfMusic.Save(musicProfile) ?? XfSpot.Save(spotProfile);
        if (xfProblem != null) { Reject("Crossfade", xfProblem); return; }

        // Weather is applied while checking, and OnClosed reverts it if the dialog later closes
        // without saving.
        string? weatherProblem = Sec_Weather.Apply();
        if (weatherProblem != null) { Reject("Clima", weatherProblem); return; }

        // ---- Pasada 2: todo es válido, ahora sí se escribe ----
        _settings.StationName = TxtStationName.Text.Trim();
        _settings.DefaultVolume = (int)SldVolume.Value;
        if (CboPlayMode.SelectedItem is ComboBoxItem play && play.Tag is PlayMode playMode)
            _settings.PlayMode = playMode.ToString();
        _settings.AutoLoadLastPlaylist = ChkAutoLoad.IsChecked == true;

        // Text that does not parse keeps the old value; parsed values are clamped, e.g. "900"
        // becomes 600 and "-5" becomes 0.
        if (int.TryParse(TxtSilenceSeconds.Text, out int silence))
            _settings.SilenceSeconds = Math.Clamp(silence, 0, 600);
        // Same rule with a range of 0 to 40, e.g. "55" becomes 40.
        if (int.TryParse(TxtDuckDb.Text, out int duck))
            _settings.DuckDb = Math.Clamp(duck, 0, 40);
        _settings.SilenceAction = EditorFields.Value(CboSilenceAction, "Next");
        _settings.Crossfade.Music = musicProfile;
        _settings.Crossfade.Spot = spotProfile;

        _settings.VmixEnabled = ChkVmixEnabled.IsChecked == true;
        _settings.VmixHost = TxtVmixHost.Text.Trim();
        // A port that does not parse keeps the stored value.
        if (int.TryParse(TxtVmixPort.Text, out int vmixPort)) _settings.VmixPort = vmixPort;

        _settings.EnableFileLogging = ChkLogging.IsChecked == true;
        _settings.LogPath = TxtLogPath.Text.Trim();
        _settings.SendErrorReports = ChkErrorReports.IsChecked == true;
        Loudness.Save(_settings.Loudness ??= new LoudnessSettings());

        Sec_NowPlaying.Save(_settings);
        Sec_Video.Save(_settings);
        Sec_Recording.Save(_settings);

        // The device values were captured and checked at the start of the save.
        _settings.PgmAudioDevice = pgmDev;
        _settings.CueAudioDevice = cueDev;

        // A failure here only shows a message; the save still completes.
        ApplyAutostart();
        // Setting DialogResult closes a window opened with ShowDialog and tells the caller the
        // settings were saved.
        DialogResult = true;
    }

    // Si no se puede cambiar el inicio con Windows, se avisa.
    private void ApplyAutostart()
    {
        // Disabled means the state could not be read during load, so no change is attempted.
        if (!ChkAutostart.IsEnabled) return;
        try
        {
            bool want = ChkAutostart.IsChecked == true;
            // SetEnabled is called only when the wanted state differs from the current one.
            if (AutostartHelper.IsEnabled() != want) AutostartHelper.SetEnabled(want);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "No se pudo cambiar el inicio con Windows: " + ex.Message, "ZenvaTec");
        }
    }

    // Navega a la sección del error y lo muestra.
    private void Reject(string section, string problem)
    {
        // The section name goes through ShowTab's name and Tag matching, so the entry shows even
        // if the search had hidden it.
        ShowTab(section);
        ThemedMessageBox.Show(this, problem, "Revisa " + section,
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancel or the window's close button both reach this point with DialogResult not true.
        if (DialogResult != true) Sec_Weather.Revert();
        base.OnClosed(e);
    }

    /// <summary>
    /// Does nothing until SetLicense has supplied an action.
    /// </summary>
    private void License_Click(object sender, RoutedEventArgs e) => _openLicense?.Invoke();

    private void BrowseLogPath_Click(object sender, RoutedEventArgs e)
    {
        // The file name and folder come from the current path; an empty path starts at the default
        // log name in the app data folder.
        var d = new SaveFileDialog
        {
            Filter = "Log|*.log|Texto|*.txt|Todos|*.*",
            FileName = string.IsNullOrWhiteSpace(TxtLogPath.Text) ? "oximix.log" : System.IO.Path.GetFileName(TxtLogPath.Text),
            InitialDirectory = string.IsNullOrWhiteSpace(TxtLogPath.Text)
                ? App.AppDataPath
                : System.IO.Path.GetDirectoryName(TxtLogPath.Text)
        };
        // Only a confirmed choice changes the text box, and the settings receive it when the user
        // saves.
        if (d.ShowDialog(this) == true) TxtLogPath.Text = d.FileName;
    }
}
