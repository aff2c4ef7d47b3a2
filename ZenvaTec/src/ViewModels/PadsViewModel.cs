/*
 * Drives a soundboard: pages of 20 pads, each pad bound to an audio file, a label, a colour, a
 * loop flag and a hotkey, with all definitions saved to storage on each edit. The constructor
 * loads the pages, pads each one to 20 definitions, builds a view array per page and starts a
 * delayed background load of every file. Trigger plays or cuts a pad on the main player, while
 * Preview sends the sound to the optional CuePlayer. A timer started on play polls every pad's
 * voice to advance its bar and countdown, recomputes which pages have sound and stops itself once
 * nothing plays.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels;

/// <summary>
/// Las páginas de la botonera y los botones de cada una.
///
/// Lo suena el motor de botones; la preescucha va por el CuePlayer (si lo hay).
/// Trigger corta el botón si ya suena y, en modo exclusivo, corta los demás antes de sonar.
/// </summary>
public sealed class PadsViewModel : ViewModelBase
{
    public const int PadsPerPage = 20;
    public const int MaxPageNameLength = 20;

    /// <summary>
    /// One entry per pad position, used by FillPage to give new pads a default key; an empty entry
    /// leaves that pad without one.
    /// </summary>
    static readonly string[] DefaultKeys =
        ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "Q", "W", "E", "R", "", "Y", "U", "I", "O", "P"];

    readonly PadPlayer _player;
    readonly StorageService _storage;
    readonly LoggingService _logger;
    readonly AppSettings _settings;
    readonly Action _saveSettings;
    readonly List<PadPage> _pages;
    readonly bool _reservedCleared;
    /// <summary>
    /// Parallel to _pages: index i here holds the views of _pages[i], so every add or remove must
    /// touch both lists.
    /// </summary>
    readonly List<PadViewModel[]> _pageViews = [];
    /// <summary>
    /// 66 ms is about 15 ticks per second, enough to move progress bars smoothly.
    /// </summary>
    readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(66) };
    /// <summary>
    /// Indexes of pages with at least one playing pad, rebuilt by UpdatePlayingPages so tab headers
    /// can mark them.
    /// </summary>
    readonly HashSet<int> _playingPages = [];
    int _page;
    PadPlayer.Voice? _cueVoice;

    public PadsViewModel(PadPlayer player, StorageService storage, LoggingService logger, AppSettings settings, Action saveSettings)
    {
        _saveSettings = saveSettings;
        _player = player;
        _storage = storage;
        _logger = logger;
        _settings = settings;

        // An empty stored list gets three pages named A, B and C.
        _pages = storage.LoadPads();
        if (_pages.Count == 0)
        {
            for (var i = 0; i < 3; i++)
                _pages.Add(new PadPage { Name = DefaultPageName(i) });
        }

        for (var i = 0; i < _pages.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(_pages[i].Name))
                _pages[i].Name = DefaultPageName(i);

            var pads = _pages[i].Pads;
            // Short pages are topped up to PadsPerPage, so every page can show a full grid.
            FillPage(pads);

            // las teclas reservadas (pisador, botón Hora) no pueden quedarse en un botón
            foreach (var pad in pads.Where(d => PadKeys.IsReserved(d.Hotkey)))
            {
                logger.Info($"Botonera: la tecla {pad.Hotkey} ahora es del {(pad.Hotkey == "T" ? "pisador" : "botón Hora")}; "
                    + (string.IsNullOrWhiteSpace(pad.Label) ? "un botón vacío" : "«" + pad.Label + "»")
                    + " quedó sin tecla");
                pad.Hotkey = "";
                _reservedCleared = true;
            }

            _pageViews.Add(ViewsOf(pads));
        }

        // Saving only when a reserved key was removed keeps the stored file untouched on ordinary
        // starts.
        if (_reservedCleared) storage.SavePads(_pages);

        // The saved page may be out of range if pages were removed; with 3 pages a saved 5 opens
        // page 2.
        _page = Math.Clamp(settings.PadsPage, 0, _pages.Count - 1);
        CurrentPads = new ObservableCollection<PadViewModel>(_pageViews[_page]);
        _timer.Tick += (_, _) => Tick();
        // Not awaited: the constructor returns at once and load errors end up in each pad's Error,
        // not here.
        _ = LoadAllAsync();
    }

    public bool IsPagePlaying(int page) => _playingPages.Contains(page);

    public event Action? PlayingPagesChanged;

    public bool AnyPlaying => _playingPages.Count > 0;

    public ObservableCollection<PadViewModel> CurrentPads { get; }

    public int Page
    {
        get => _page;
        set
        {
            // Out-of-range values are clamped rather than rejected, so binding a too-large index
            // shows the last page.
            value = Math.Clamp(value, 0, _pages.Count - 1);
            if (value == _page) return;
            ShowPage(value);
        }
    }

    void ShowPage(int value)
    {
        _page = value;
        CurrentPads.Clear();
        foreach (var pad in _pageViews[value]) CurrentPads.Add(pad);
        _settings.PadsPage = value;
        _saveSettings();
        OnPropertyChanged(nameof(Page));
    }

    public bool Exclusive
    {
        get => _settings.PadsExclusive;
        set
        {
            if (_settings.PadsExclusive == value) return;
            _settings.PadsExclusive = value;
            _saveSettings();
            OnPropertyChanged(nameof(Exclusive));
        }
    }

    /// <summary>
    /// A playing pad is cut and nothing else happens; its Voice stays attached until Tick sees it
    /// finished and clears it.
    /// </summary>
    public void Trigger(PadViewModel pad)
    {
        if (pad.IsPlaying)
        {
            _player.Stop(pad.Voice!);
            _logger.Info("Botonera: «" + pad.Label + "» cortado");
            return;
        }

        // A pad whose file is still loading or failed to load does nothing.
        if (pad.Sound == null) return;

        // Exclusive mode stops pads on every page, not only the visible one.
        if (Exclusive) StopAll();

        pad.Voice = _player.Play(pad.Sound, 1f, pad.Loop, false);
        _logger.Info("Botonera: «" + pad.Label + "» al aire");
        UpdatePlayingPages();
        if (!_timer.IsEnabled) _timer.Start();
    }

    public void Preview(PadViewModel pad)
    {
        if (CuePlayer == null || pad.Sound == null) return;

        var cue = _cueVoice;
        // Compares the sound object itself, so a second click on the pad being previewed toggles
        // it off instead of restarting it.
        var sameSound = cue != null && !cue.Finished && ReferenceEquals(cue.Sound, pad.Sound);
        CuePlayer.StopAll();
        _cueVoice = null;
        if (sameSound) return; // otro clic sobre el mismo sonido solo lo para

        _cueVoice = CuePlayer.Play(pad.Sound, 1f, false, false);
        _logger.Info("Botonera: «" + pad.Label + "» por auriculares");
    }

    public PadPlayer? CuePlayer { get; set; }

    public bool TriggerKey(string key)
    {
        // Only pads on the visible page that have a file answer to a key, compared
        // case-insensitively; a matching pad without a loaded sound still consumes the key.
        var pad = _pageViews[_page].FirstOrDefault(p => p.HasFile && string.Equals(p.Hotkey, key, StringComparison.OrdinalIgnoreCase));
        if (pad == null) return false;
        Trigger(pad);
        return true;
    }

    public bool HasKey(string key) =>
        _pageViews[_page].Any(p => p.HasFile && string.Equals(p.Hotkey, key, StringComparison.OrdinalIgnoreCase));

    public void StopAll()
    {
        // Stop is asked for each voice; IsPlaying and the page marks update on the next Tick.
        foreach (var pad in _pageViews.SelectMany(p => p).Where(p => p.IsPlaying))
            _player.Stop(pad.Voice!);
    }

    public async Task AssignAsync(PadViewModel pad, string path)
    {
        if (pad.IsPlaying) _player.Stop(pad.Voice!);

        // The path is saved before loading, so an unreadable file stays assigned and shows its
        // error; clearing Label lets the file name show.
        pad.Definition.Path = path;
        pad.Definition.Label = string.Empty;
        pad.Sound = null;
        Save();
        pad.RefreshAll();

        await LoadAsync(pad);
        if (pad.IsReady)
            _logger.Info($"Botonera: «{pad.Label}» asignado ({pad.TimeText})");
    }

    public void Clear(PadViewModel pad)
    {
        if (pad.IsPlaying) _player.Stop(pad.Voice!);

        pad.Definition.Path = string.Empty;
        pad.Definition.Label = string.Empty;
        pad.Definition.Color = string.Empty;
        pad.Definition.Loop = false;
        pad.Sound = null;
        pad.Error = string.Empty;
        Save();
        pad.RefreshAll();
    }

    public void Rename(PadViewModel pad, string label) => Change(pad, d => d.Label = label.Trim());

    public void SetColor(PadViewModel pad, string color) => Change(pad, d => d.Color = color);

    public void SetLoop(PadViewModel pad, bool loop) => Change(pad, d => d.Loop = loop);

    /// <summary>
    /// Clearing the key from other pads only looks at the visible page, so the same key may still
    /// sit on other pages.
    /// </summary>
    public void SetHotkey(PadViewModel pad, string key)
    {
        // una tecla es de un solo botón en la página
        foreach (var other in _pageViews[_page].Where(p => !ReferenceEquals(p, pad) && string.Equals(p.Hotkey, key, StringComparison.OrdinalIgnoreCase)))
            Change(other, d => d.Hotkey = string.Empty);

        Change(pad, d => d.Hotkey = key);
    }

    /// <summary>
    /// Every edit goes through here so it is saved to storage at once and the pad's bindings
    /// refresh.
    /// </summary>
    void Change(PadViewModel pad, Action<PadDefinition> change)
    {
        change(pad.Definition);
        Save();
        pad.RefreshAll();
    }

    void Save() => _storage.SavePads(_pages);

    async Task LoadAllAsync()
    {
        // Loading waits 1.5 s and then goes one file at a time; the list is copied first so adding
        // or removing pages meanwhile cannot break the loop.
        await Task.Delay(1500);
        foreach (var pad in _pageViews.SelectMany(p => p).Where(p => p.HasFile).ToList())
            await LoadAsync(pad);
    }

    async Task LoadAsync(PadViewModel pad)
    {
        var path = pad.Definition.Path;
        if (string.IsNullOrEmpty(path)) return;

        pad.IsLoading = true;
        pad.Error = string.Empty;
        try
        {
            // Thrown so a missing file takes the same error path as a decoding failure.
            if (!File.Exists(path)) throw new FileNotFoundException("no se encuentra el archivo");

            var sound = await Task.Run(() => ClipSound.Load(path));
            // If the pad was reassigned or cleared while decoding, the late result is dropped.
            if (pad.Definition.Path == path) pad.Sound = sound; // sigue siendo el mismo archivo
        }
        catch (Exception ex)
        {
            pad.Error = "No suena: " + ex.Message;
            _logger.Warn($"Botonera: «{Path.GetFileName(path)}» no se pudo cargar ({ex.Message})");
        }
        finally
        {
            pad.IsLoading = false;
            pad.RefreshAll();
        }
    }

    void Tick()
    {
        var anyActive = false;
        foreach (var pad in _pageViews.SelectMany(p => p))
        {
            if (pad.Voice != null && pad.Tick()) anyActive = true;
        }

        UpdatePlayingPages();
        // The timer also keeps running while the player reports sound, even if no pad voice is
        // active.
        if (!anyActive && !_player.IsPlaying) _timer.Stop();
    }

    void UpdatePlayingPages()
    {
        var playing = new HashSet<int>();
        for (var i = 0; i < _pageViews.Count; i++)
        {
            if (_pageViews[i].Any(v => v.IsPlaying)) playing.Add(i);
        }

        // PlayingPagesChanged fires only when the set of pages actually differs.
        if (playing.SetEquals(_playingPages)) return;

        _playingPages.Clear();
        _playingPages.UnionWith(playing);
        PlayingPagesChanged?.Invoke();
    }

    /// <summary>
    /// Builds a new list on each read; it does not track later renames.
    /// </summary>
    public IReadOnlyList<string> Pages => _pages.Select(p => p.Name).ToList();

    public int PageCount => _pages.Count;

    public event Action? PagesChanged;

    public bool PageHasPads(int page) =>
        page >= 0 && page < _pageViews.Count && _pageViews[page].Any(p => p.HasFile);

    /// <summary>
    /// The new page gets the first unused letter name, is shown at once, and its index is returned.
    /// </summary>
    public int AddPage()
    {
        var page = new PadPage { Name = NextFreeName() };
        FillPage(page.Pads);
        _pages.Add(page);
        _pageViews.Add(ViewsOf(page.Pads));
        Save();
        _logger.Info("Botonera: página " + page.Name + " agregada");
        PagesChanged?.Invoke();
        ShowPage(_pages.Count - 1);
        return _pages.Count - 1;
    }

    public void RenamePage(int page, string name)
    {
        name = name.Trim();
        // Out-of-range pages, blank names and unchanged names are ignored; the length limit is
        // applied after trimming.
        if (page < 0 || page >= _pages.Count || name.Length == 0 || name == _pages[page].Name) return;
        if (name.Length > MaxPageNameLength) name = name[..MaxPageNameLength];

        _logger.Info("Botonera: página " + _pages[page].Name + " renombrada a " + name);
        _pages[page].Name = name;
        Save();
        PagesChanged?.Invoke();
    }

    public bool CanRemovePage(int page) =>
        _pages.Count > 1 && page >= 0 && page < _pages.Count && !IsPagePlaying(page);

    public void RemovePage(int page)
    {
        if (!CanRemovePage(page)) return;

        var name = _pages[page].Name;
        _pages.RemoveAt(page);
        _pageViews.RemoveAt(page);
        Save();
        _logger.Info("Botonera: página " + name + " quitada");
        UpdatePlayingPages();
        PagesChanged?.Invoke();
        // The same page stays visible when an earlier one is removed: viewing 3 and removing 1
        // shows index 2; removing the visible page shows the one that moves into its place.
        ShowPage(Math.Clamp(_page > page ? _page - 1 : _page, 0, _pages.Count - 1));
    }

    /// <summary>A, B, … Z, AA, AB, …</summary>
    static string DefaultPageName(int index)
    {
        var name = "";
        // Bijective base 26: index 0 gives n=1 and "A"; index 26 gives n=27, so (27-1)%26=0 adds
        // "A", then n=1 adds another "A", giving "AA".
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    string NextFreeName()
    {
        // Case-insensitive, so a page renamed "b" blocks "B"; with pages "A" and "C" the result is
        // "B".
        var used = new HashSet<string>(_pages.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (used.Contains(DefaultPageName(i))) i++;
        return DefaultPageName(i);
    }

    static void FillPage(List<PadDefinition> pads)
    {
        while (pads.Count < PadsPerPage)
            pads.Add(new PadDefinition { Hotkey = pads.Count < DefaultKeys.Length ? DefaultKeys[pads.Count] : "" });
    }

    static PadViewModel[] ViewsOf(List<PadDefinition> pads) =>
        pads.Take(PadsPerPage).Select((d, i) => new PadViewModel(d, i)).ToArray();
}

/// <summary>
/// Un botón: la cara de un PadDefinition mientras está cargado.
/// </summary>
public sealed class PadViewModel : ViewModelBase
{
    ClipSound? _sound;
    PadPlayer.Voice? _voice;
    bool _isLoading;
    double _progress;
    string _error = string.Empty;
    string _timeText = string.Empty;

    public PadViewModel(PadDefinition definition, int index)
    {
        Definition = definition;
        Index = index;
    }

    public PadDefinition Definition { get; }
    public int Index { get; }

    public bool HasFile => !string.IsNullOrEmpty(Definition.Path);

    /// <summary>El rótulo del operador o, si no hay, el nombre del archivo.</summary>
    public string Label
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Definition.Label)) return Definition.Label;
            return HasFile ? Path.GetFileNameWithoutExtension(Definition.Path) : string.Empty;
        }
    }

    public string AutomationName => HasFile ? Label : $"Botón {Index + 1} vacío";

    public string Hotkey => Definition.Hotkey;

    public bool Loop => Definition.Loop;

    /// <summary>
    /// Each read builds a new frozen brush; unknown or empty colour names give null, which makes
    /// HasColor false.
    /// </summary>
    public Brush? ColorBrush => Definition.Color switch
    {
        "Rojo" => Frozen(209, 34, 59),
        "Verde" => Frozen(124, 191, 27),
        "Azul" => Frozen(28, 142, 244),
        "Amarillo" => Frozen(237, 184, 15),
        "Violeta" => Frozen(142, 91, 217),
        "Naranja" => Frozen(240, 122, 26),
        _ => null
    };

    public bool HasColor => ColorBrush != null;

    internal ClipSound? Sound
    {
        get => _sound;
        // Setting the sound also updates the shown duration and IsReady.
        set
        {
            _sound = value;
            RefreshTime();
            OnPropertyChanged(nameof(IsReady));
        }
    }

    public bool IsReady => _sound != null;

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string Error
    {
        get => _error;
        set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    internal PadPlayer.Voice? Voice
    {
        get => _voice;
        // Raises IsPlaying and, when no voice is active, puts the sound's duration back in
        // TimeText.
        set
        {
            _voice = value;
            OnPropertyChanged(nameof(IsPlaying));
            RefreshTime();
        }
    }

    /// <summary>
    /// A finished voice counts as not playing even before Tick clears it.
    /// </summary>
    public bool IsPlaying => _voice is { Finished: false };

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>Lo que falta para acabar mientras suena; si no, la duración del sonido.</summary>
    public string TimeText
    {
        get => _timeText;
        private set => SetProperty(ref _timeText, value);
    }

    public string ToolTipText
    {
        get
        {
            if (HasError) return Error;
            if (!HasFile) return "Arrastra aquí un archivo de audio, o clic derecho → Elegir archivo";
            return Definition.Path
                + "\nClic: " + (Loop ? "suena en bucle hasta otro clic" : "suena; otro clic lo corta")
                + (string.IsNullOrEmpty(Hotkey) ? "" : "\nTecla: " + Hotkey);
        }
    }

    /// <summary>Avanza la barra y el tiempo; false cuando ya no suena.</summary>
    internal bool Tick()
    {
        // Returns true only while the voice is still running; this is what keeps the owning view
        // model's timer alive.
        if (_voice == null) return false;

        if (_voice.Finished)
        {
            Voice = null;
            Progress = 0;
            return false;
        }

        Progress = _voice.Progress;
        TimeText = _voice.Loop ? "bucle" : "-" + Format(_voice.Remaining);
        return true;
    }

    internal void RefreshAll()
    {
        // An empty property name tells WPF bindings that every property of this object changed.
        OnPropertyChanged(string.Empty);
        RefreshTime();
    }

    void RefreshTime()
    {
        // While a voice runs, Tick owns TimeText with the countdown, so the duration must not
        // overwrite it.
        if (_voice is { Finished: false }) return;
        TimeText = _sound != null ? Format(_sound.Duration) : "";
    }

    static string Format(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only and usable from any thread.
        brush.Freeze();
        return brush;
    }
}
