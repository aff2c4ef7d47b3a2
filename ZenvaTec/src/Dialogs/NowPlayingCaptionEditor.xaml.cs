using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ZenvaTec.Controls;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs;

/// <summary>
/// Editor de los titulares «Ahora suena» y «Estás viendo».
///
/// Son dos juegos de ajustes en el MISMO panel: el selector cambia el juego que se ve y
/// se edita. Las reglas por carpetas sólo se muestran con «Estás viendo».
/// </summary>
public partial class NowPlayingCaptionEditor : UserControl
{
    /// <summary>Mientras se rellena el panel no se prueba nada.</summary>
    private bool _showing;

    /// <summary>El juego que está en el panel ahora mismo.</summary>
    private NowPlayingCaptionSettings _current = new();
    /// <summary>El juego de «Ahora suena».</summary>
    private NowPlayingCaptionSettings _music = new();
    /// <summary>
    /// The watching set starts from its own defaults, not from the music defaults.
    /// </summary>
    private NowPlayingCaptionSettings _movie = NowPlayingCaptionSettings.WatchingDefaults();
    private bool _musicOn;
    private bool _movieOn;
    private bool _movieMode;
    /// <summary>
    /// Kind_Changed ignores radio changes until Load has filled both sets.
    /// </summary>
    private bool _loaded;
    private ContentRules _rules = new();

    /// <summary>«Probar» con el juego que está en pantalla ahora mismo.</summary>
    public event Action<NowPlayingCaptionSettings>? TestRequested;

    public NowPlayingCaptionEditor()
    {
        InitializeComponent();
        CboPosition.SelectionChanged += (_, _) =>
            LblMarginBottom.Text = EditorFields.Value(CboPosition, "LowerThird") == "Upper" ? "Arriba (px)" : "Abajo (px)";
        SldBackOpacity.ValueChanged += (_, _) => LblBackOpacity.Text = $"{SldBackOpacity.Value:0} %";
    }

    /// <summary>Rellena el panel: los dos juegos y las reglas por carpetas.</summary>
    public void Load(AppSettings settings)
    {
        // Edits go to copies, so settings stay untouched until Save.
        _music = settings.NowPlayingCaption.Clone();
        // If the settings have no watching set, defaults are stored into the settings themselves
        // before copying.
        _movie = (settings.WatchingCaption ??= NowPlayingCaptionSettings.WatchingDefaults()).Clone();
        _movie.IsWatching = true;
        _musicOn = settings.ShowNowPlayingCaption;
        _movieOn = settings.ShowWatchingCaption;

        var rules = settings.ContentRules ??= new ContentRules();
        // A new folder list, so the panel never changes the settings' own list.
        _rules = new ContentRules
        {
            MinMinutes = rules.MinMinutes,
            Folders = new List<string>(rules.Folders),
        };
        // "0.#" keeps at most one decimal: 90 shows "90" and 2.5 shows "2.5".
        TxtMinMinutes.Text = _rules.MinMinutes.ToString("0.#");
        LstFolders.Items.Clear();
        foreach (var folder in _rules.Folders) LstFolders.Items.Add(folder);

        _loaded = true;
        _movieMode = RdoMovie.IsChecked == true;
        Show(_movieMode ? _movie : _music, _movieMode ? _movieOn : _musicOn);
    }

    /// <summary>Cambio de tipo: guarda lo que había y enseña el otro juego — si no, el clic borraba los cambios.</summary>
    private void Kind_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        var movie = RdoMovie.IsChecked == true;
        // Same kind again: nothing to keep or redraw.
        if (movie == _movieMode) return;
        // Keep must run before _movieMode flips, because it stores into the set that _movieMode
        // names.
        Keep();
        _movieMode = movie;
        Show(movie ? _movie : _music, movie ? _movieOn : _musicOn);
    }

    /// <summary>Guarda lo que hay en pantalla en el juego en curso.</summary>
    private void Keep()
    {
        var keep = Snapshot();
        if (_movieMode)
        {
            _movie = keep;
            _movieOn = ChkEnabled.IsChecked == true;
        }
        else
        {
            _music = keep;
            _musicOn = ChkEnabled.IsChecked == true;
        }
    }

    private void Show(NowPlayingCaptionSettings c, bool enabled)
    {
        // Stays true while the fields are filled, so Test_Click ignores clicks in the meantime.
        _showing = true;
        _current = c;
        // El casillero cambia de frase con el tipo — el MISMO bloque ofrece los dos titulares,
        // y un «Mostrar» a secas no decía a cuál de los dos mandaba.
        ChkEnabled.Content = _movieMode ? "Mostrar «Estás viendo»" : "Mostrar «Ahora suena»";
        AutomationProperties.SetName(ChkEnabled, _movieMode ? "Mostrar Estás viendo" : "Mostrar Ahora suena");
        ChkEnabled.ToolTip = _movieMode
            ? "Aparece al empezar cada película o capítulo."
            : "Aparece al empezar cada pista.";
        // La aclaración sólo va con la música; las reglas por carpetas, sólo con películas.
        TxtEnabledHint.Visibility = _movieMode ? Visibility.Collapsed : Visibility.Visible;
        RuleBlock.Visibility = _movieMode ? Visibility.Visible : Visibility.Collapsed;
        ChkEnabled.IsChecked = enabled;
        TxtDelay.Text = c.DelaySec.ToString("0.#");
        TxtDuration.Text = c.DurationSec.ToString("0.#");
        TxtTemplate.Text = c.Template;
        EditorFields.FillFonts(CboFont, c.FontFamily);
        TxtFontSize.Text = c.FontSize.ToString("0.#");
        ChkBold.IsChecked = c.Bold;
        if (ColorBox.TryParse(c.FontColor, out var fc)) ClrFont.Set(fc);
        if (ColorBox.TryParse(c.BackgroundColor, out var bg))
        {
            ClrBackground.Set(bg);
            // Alpha becomes a percentage: A = 128 gives 128 / 255 × 100 ≈ 50 %.
            SldBackOpacity.Value = Math.Round(bg.A / 255.0 * 100);
        }
        // Set directly because ValueChanged does not fire when the slider value stays the same.
        LblBackOpacity.Text = $"{SldBackOpacity.Value:0} %";
        EditorFields.Select(CboPosition, c.Position);
        TxtMarginLeft.Text = c.MarginLeft.ToString();
        TxtMarginBottom.Text = c.MarginBottom.ToString();
        TxtBackdrop.Text = c.BackdropPath;
        TxtBackdropWidth.Text = c.BackdropWidthPercent.ToString("0.#");
        TxtBackdropX.Text = c.BackdropOffsetX.ToString();
        TxtBackdropY.Text = c.BackdropOffsetY.ToString();
        _showing = false;
    }

    /// <summary>Devuelve los dos juegos y las reglas al ajuste.</summary>
    public void Save(AppSettings settings)
    {
        // Stores what is on screen into the current set before both sets are handed back.
        Keep();
        settings.ShowNowPlayingCaption = _musicOn;
        settings.NowPlayingCaption = _music;
        settings.ShowWatchingCaption = _movieOn;
        settings.WatchingCaption = _movie;
        // Minimum length is kept between 1 and 600 minutes.
        _rules.MinMinutes = GraphicEditing.Number(TxtMinMinutes, 1, 600, _rules.MinMinutes);
        // The list box is the source of truth. Add and remove never touch _rules.Folders.
        _rules.Folders = LstFolders.Items.Cast<string>().ToList();
        settings.ContentRules = _rules;
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Carpeta de películas y series" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // Sin repetir las que ya están.
        if (!LstFolders.Items.Cast<string>().Any(f => string.Equals(f, dlg.FolderName, StringComparison.OrdinalIgnoreCase)))
            LstFolders.Items.Add(dlg.FolderName);
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (LstFolders.SelectedItem is { } folder) LstFolders.Items.Remove(folder);
    }

    /// <summary>Lo que hay en pantalla ahora mismo — exactamente lo que «Probar» enseña.</summary>
    private NowPlayingCaptionSettings Snapshot()
    {
        // Starts from a copy of the shown set, so any setting the panel does not edit carries
        // over.
        var c = _current.Clone();
        c.IsWatching = _movieMode;
        c.DelaySec = GraphicEditing.Number(TxtDelay, 0, 600, c.DelaySec);
        c.DurationSec = GraphicEditing.Number(TxtDuration, 0, 3600, c.DurationSec);
        // A blank template falls back to the fixed «AHORA SUENA» text.
        c.Template = string.IsNullOrWhiteSpace(TxtTemplate.Text) ? "AHORA SUENA:\n{titulo} - {artista}" : TxtTemplate.Text;
        c.FontFamily = EditorFields.Font(CboFont, c.FontFamily);
        c.FontSize = GraphicEditing.Number(TxtFontSize, 8, 300, c.FontSize);
        c.Bold = ChkBold.IsChecked == true;
        if (ClrFont.Rgb is { } f) c.FontColor = Hex(f, 255);
        // The slider percentage becomes alpha: 50 % gives round(127.5) = 128, written as "#80…".
        if (ClrBackground.Rgb is { } b) c.BackgroundColor = Hex(b, (byte)Math.Round(SldBackOpacity.Value / 100 * 255));
        c.Position = EditorFields.Value(CboPosition, c.Position);
        c.MarginLeft = GraphicEditing.Int(TxtMarginLeft, 0, 1920, c.MarginLeft);
        c.MarginBottom = GraphicEditing.Int(TxtMarginBottom, 0, 1080, c.MarginBottom);
        c.BackdropPath = TxtBackdrop.Text.Trim();
        c.BackdropWidthPercent = GraphicEditing.Number(TxtBackdropWidth, 1, 100, c.BackdropWidthPercent);
        c.BackdropOffsetX = GraphicEditing.Int(TxtBackdropX, -1920, 1920, c.BackdropOffsetX);
        c.BackdropOffsetY = GraphicEditing.Int(TxtBackdropY, -1080, 1080, c.BackdropOffsetY);
        return c;
    }

    /// <summary>
    /// Full opacity writes #RRGGBB, otherwise #AARRGGBB. Red at alpha 128 gives "#80FF0000".
    /// </summary>
    private static string Hex(Color c, byte alpha)
        => alpha == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{alpha:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    private void BrowseBackdrop_Click(object sender, RoutedEventArgs e)
    {
        // Un banner con transparencia: «.mov»/«.webm», «.gif» o un «.png» animado.
        var dlg = new OpenFileDialog
        {
            Title = "Banner para el «Ahora suena»",
            Filter = "Banners con transparencia|*.mov;*.webm;*.gif;*.apng;*.png|Todos los archivos|*.*",
            InitialDirectory = System.IO.File.Exists(TxtBackdrop.Text) ? System.IO.Path.GetDirectoryName(TxtBackdrop.Text) : null,
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) TxtBackdrop.Text = dlg.FileName;
    }

    private void ClearBackdrop_Click(object sender, RoutedEventArgs e) => TxtBackdrop.Text = string.Empty;

    private void Test_Click(object sender, RoutedEventArgs e)
    {
        if (_showing) return;
        var c = Snapshot();
        // Una ruta escrita a mano que no existe no mostraría el banner: se avisa.
        if (c.HasBackdrop && !System.IO.File.Exists(c.BackdropPath))
        {
            EditorFields.Problem(Window.GetWindow(this), "No existe el archivo del fondo:\n" + c.BackdropPath, "Fondo animado");
            return;
        }
        // With no subscribers this does nothing.
        TestRequested?.Invoke(c);
    }
}
