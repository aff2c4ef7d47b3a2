/*
 * Builds an InputDefinition for one of several input kinds, either as a new entry or pre-filled
 * from an existing one for editing. The kind list drives ShowKind, which switches the per-kind
 * panels, the help text and the checkbox visibility, then calls SuggestName. Panel events, text
 * changes and the constructors also feed SuggestName, which writes an automatic name unless the
 * user has typed one. The _settingName and _nameEditedByUser flags are shared between SuggestName
 * and Name_Changed so that programmatic writes to the name box are not taken as user edits. On OK,
 * Ok_Click validates the chosen kind, may run Pro checks and async YouTube detection or download,
 * and then either shows a warning or stores Result and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Engine.Inputs;
using Microsoft.Win32;

namespace ZenvaTec.Dialogs;

/// <summary>Diálogo para agregar una entrada multimedia nueva.</summary>
public partial class AddInputDialog : Window
{
    /// <summary>
    /// Set when the user leaves a non-blank name, or when editing loads the existing name; while
    /// true SuggestName does nothing. Clearing the box back to blank resets it, so suggestions
    /// resume.
    /// </summary>
    private bool _nameEditedByUser;
    /// <summary>
    /// Every programmatic write to TxtName must be wrapped by setting and then clearing this, or
    /// Name_Changed would ignore real typing too.
    /// </summary>
    private bool _settingName;                              // we assign the name automatically
    /// <summary>
    /// Last title reported by the YouTube panel; used as the suggested name and as the fallback
    /// name when OK is pressed with a blank name.
    /// </summary>
    private string? _youTubeTitle;
    /// <summary>
    /// Kind of the entry being edited, null when adding; Ok_Click skips the Pro checks for
    /// VirtualSet, Ndi and YouTube when the edited entry already had that kind.
    /// </summary>
    private InputKind? _editingKind;

    /// <summary>
    /// The Id is what gets stored as the microphone Source; the Name is shown and used as the
    /// suggested entry name.
    /// </summary>
    private sealed record MicChoice(string Id, string Name);

    public AddInputDialog()
    {
        InitializeComponent();
        CameraPanel.DeviceChosen += SuggestName;
        // With no devices nothing is selected and TxtNoMics is shown; Ok_Click then rejects a
        // Microphone entry because its Source is empty.
        var mics = AudioCaptureInput.Devices()
            .Select(d => new MicChoice(d.Id, d.Name)).ToList();
        CmbMic.ItemsSource = mics;
        if (mics.Count > 0) CmbMic.SelectedIndex = 0;
        TxtNoMics.Visibility = mics.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Color_Changed returns early before initialization, so the swatch is synced here to the
        // initial color text.
        UpdateSwatch();
        YouTubePanel.TitleDetected += title => { _youTubeTitle = title; SuggestName(); };
        SetPanel.SetChosen += _ => SuggestName();
        NdiPanel.SourceChosen += _ => SuggestName();
        CapturePanel.TargetChosen += SuggestName;
        // If the main window's DataContext is not MainViewModel, the panel keeps its own default
        // height.
        if (Application.Current.MainWindow?.DataContext is ViewModels.MainViewModel vm)
            YouTubePanel.ProgramHeight = vm.Engine.Format.Height;
        // Without a Window owner the download is allowed; otherwise the owner's ProGate decides.
        YouTubePanel.AllowDownload = () => Owner is not Window o || Controllers.ProGate.For(o).YouTubeDownload();
        Closing += (_, _) => YouTubePanel.Cancel();
        // Panels are first shown here because KindList_SelectionChanged skips ShowKind until the
        // window is loaded; this also covers the selection made by the editing constructor.
        Loaded += (_, _) =>
        {
            if (Owner is Window owner && !Controllers.ProGate.For(owner).CanYouTubeDownload)
                YouTubePanel.MarkDownloadPro();
            ShowKind();
        };
    }

    /// <summary>Para editar una entrada existente: entra precargada y se guarda en su
    /// lugar (misma posición en la lista) en vez de agregar una nueva.</summary>
    public AddInputDialog(InputDefinition existing) : this()
    {
        Title = "Editar entrada";
        _editingKind = existing.Kind;
        BtnOk.Content = "Guardar";
        // Finds the list item whose Tag matches the kind's name; if none matches, the current
        // selection stays.
        KindList.SelectedItem = KindList.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => i.Tag as string == existing.Kind.ToString())
            ?? KindList.SelectedItem;

        switch (existing.Kind)
        {
            case InputKind.Video:
            case InputKind.Image:
                TxtFile.Text = existing.Source;
                break;
            case InputKind.Camera:
                CameraPanel.Load(existing);
                break;
            case InputKind.Stream:
                TxtUrl.Text = existing.Source;
                // Caching items carry their millisecond value as a string Tag; an unmatched value
                // falls back to the first item.
                CmbCaching.SelectedItem = CmbCaching.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag as string == existing.NetworkCachingMs.ToString())
                    ?? CmbCaching.Items[0];
                break;
            case InputKind.Color:
                TxtColor.Text = existing.Color;
                break;
            case InputKind.YouTube:
                YouTubePanel.Load(existing);
                break;
            case InputKind.VirtualSet:
                SetPanel.Load(existing);
                break;
            case InputKind.Ndi:
                NdiPanel.Load(existing);
                break;
            case InputKind.WindowCapture:
                CapturePanel.Load(existing);
                break;
            case InputKind.Microphone:
                // If the saved device is no longer present, the default (first) microphone stays
                // selected.
                CmbMic.SelectedItem = CmbMic.Items.OfType<MicChoice>()
                    .FirstOrDefault(m => m.Id == existing.Source) ?? CmbMic.SelectedItem;
                ChkDuck.IsChecked = existing.DucksMusic;
                break;
        }

        ChkLoop.IsChecked = existing.Loop;
        // Alpha is only restored for Video entries, matching the checkbox only being visible for
        // Video.
        ChkFileAlpha.IsChecked = existing.Kind == InputKind.Video && existing.UseAlpha;
        ChkAfv.IsChecked = existing.AudioFollowsVideo;
        // The name is written under _settingName so it does not count as typing, then
        // _nameEditedByUser is set so the SuggestName call from ShowKind on Loaded keeps it.
        _settingName = true;
        TxtName.Text = existing.Name;
        _settingName = false;
        _nameEditedByUser = true;   // Keep the existing name.
    }

    /// <summary>Entrada resultante cuando se confirma.</summary>
    public InputDefinition? Result { get; private set; }

    /// <summary>
    /// A missing selection, a null Tag or a Tag that does not parse as an InputKind all fall back
    /// to Video.
    /// </summary>
    private InputKind Kind =>
        Enum.TryParse<InputKind>((KindList.SelectedItem as ListBoxItem)?.Tag as string, out var k)
            ? k : InputKind.Video;

    /// <summary>
    /// Reacts to kind changes; the placeholder item is rejected and the previous selection
    /// restored.
    /// </summary>
    private void KindList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // AlrirenCall no puede existir todavía: volver a la selección anterior.
        if (KindList.SelectedItem is ListBoxItem { Tag: "AlrirenCall" })
        {
            // Setting SelectedItem raises this event again with the restored item, which then
            // shows its own panel. The return keeps the rest of this pass from running for
            // AlrirenCall.
            KindList.SelectedItem = e.RemovedItems.Count > 0
                ? e.RemovedItems[0] : KindList.Items[0];
            ThemedMessageBox.Show(this,
                "AlrirenCall — en desarrollo\n\n" +
                "Invita a alguien con un enlace: entra desde el celular o la PC sin instalar " +
                "nada y aparece aquí como una cámara más, escuchando el programa sin eco.\n\n" +
                "Llega en la versión 1.5.0.",
                "AlrirenCall", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Before loading, the Loaded handler calls ShowKind itself.
        if (IsLoaded) ShowKind();
    }

    /// <summary>
    /// Applies the current kind to the layout: one panel visible, the others collapsed, plus title
    /// and help text.
    /// </summary>
    private void ShowKind()
    {
        var k = Kind;
        FilePanel.Visibility = k is InputKind.Video or InputKind.Image
            ? Visibility.Visible : Visibility.Collapsed;
        ChkLoop.Visibility = k == InputKind.Video ? Visibility.Visible : Visibility.Collapsed;
        ChkFileAlpha.Visibility = ChkLoop.Visibility;
        CameraPanel.Visibility = k == InputKind.Camera ? Visibility.Visible : Visibility.Collapsed;
        StreamPanel.Visibility = k == InputKind.Stream ? Visibility.Visible : Visibility.Collapsed;
        MicPanel.Visibility = k == InputKind.Microphone ? Visibility.Visible : Visibility.Collapsed;
        ColorPanel.Visibility = k == InputKind.Color ? Visibility.Visible : Visibility.Collapsed;
        YouTubePanel.Visibility = k == InputKind.YouTube ? Visibility.Visible : Visibility.Collapsed;
        SetPanel.Visibility = k == InputKind.VirtualSet ? Visibility.Visible : Visibility.Collapsed;
        if (k == InputKind.VirtualSet) SetPanel.Open();
        NdiPanel.Visibility = k == InputKind.Ndi ? Visibility.Visible : Visibility.Collapsed;
        // The NDI panel is explicitly closed when another kind is shown; the set and capture
        // panels are only opened when their kind is chosen.
        if (k == InputKind.Ndi) NdiPanel.Open(); else NdiPanel.Close();
        CapturePanel.Visibility = k == InputKind.WindowCapture ? Visibility.Visible : Visibility.Collapsed;
        if (k == InputKind.WindowCapture) CapturePanel.Open();
        // Audio-follows-video is hidden for Image, Color, Microphone and VirtualSet, and shown for
        // every other kind.
        ChkAfv.Visibility = k is InputKind.Image or InputKind.Color or InputKind.Microphone
            or InputKind.VirtualSet ? Visibility.Collapsed : Visibility.Visible;
        (TxtTitle.Text, TxtHelp.Text) = k switch
        {
            InputKind.Video => ("Video",
                "Un archivo de video o audio: cortinas, promos, clips, fondos animados."),
            InputKind.YouTube => ("YouTube",
                "Un video o una transmisión en vivo de YouTube: se ve desde YouTube o se " +
                "descarga. Pega el enlace y aprieta Detectar."),
            InputKind.Camera => ("Cámara o capturadora",
                "Webcams, tarjetas de captura HDMI/SDI y cámaras virtuales (OBS, NDI Virtual Input)."),
            InputKind.Stream => ("Señal de red",
                "Un enlace SRT desde exteriores, un RTMP, UDP o HLS. Si se corta, se reconecta sola."),
            InputKind.Microphone => ("Micrófono o línea",
                "El micrófono del locutor, o la salida de una consola conectada a la placa de sonido. " +
                "Se abre y se cierra desde la mesa de audio (M = cerrado)."),
            InputKind.Image => ("Imagen",
                "Una placa fija: aviso de \"volvemos enseguida\", fondo, logo a pantalla completa."),
            InputKind.Color => ("Color",
                "Un color sólido: negro para cortes limpios o un fondo de croma."),
            InputKind.WindowCapture => ("Captura de ventana o pantalla",
                "Teams, Meet, Zoom, WhatsApp, un navegador, PowerPoint u otro programa, o una " +
                "pantalla entera, con el sonido de esa aplicación. La ventana se ve aunque " +
                "otra la tape."),
            InputKind.Ndi => ("NDI",
                "Una fuente NDI de la red: otro vMix u OBS, Teams con NDI, cámaras NDI|HX " +
                "u otro ZenvaTec. Tally: Preview y Program (luz verde y roja en la fuente)."),
            InputKind.VirtualSet => ("Set virtual",
                "Un estudio armado: fondo, marcos y cajas donde van tus cámaras y videos, " +
                "con tomas (plano general, primer plano…). Lee los sets de vMix que ya tengas."),
            _ => ("", "")
        };
        // Runs after switching so the suggested name matches the newly shown kind.
        SuggestName();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The video filter puts an animated-graphics group in front of the filter supplied by
        // MediaTypeDetector.
        var dlg = new OpenFileDialog
        {
            Title = Kind == InputKind.Image ? "Elegir imagen" : "Elegir video",
            Filter = Kind == InputKind.Image
                ? "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif|Todos|*.*"
                : "Gráficos animados con transparencia|*.gif;*.webm;*.mov;*.apng;*.png|" +
                    Helpers.MediaTypeDetector.GetOpenFileFilter()
        };
        if (dlg.ShowDialog(this) == true)
            TxtFile.Text = dlg.FileName;
    }

    private void Source_Changed(object sender, EventArgs e) => SuggestName();

    private void Name_Changed(object sender, TextChangedEventArgs e)
    {
        // Ignores programmatic writes; a blank box counts as not edited.
        if (!_settingName) _nameEditedByUser = !string.IsNullOrWhiteSpace(TxtName.Text);
    }

    /// <summary>Propone un nombre razonable según la fuente.</summary>
    private void SuggestName()
    {
        // A user-typed name always wins over a suggestion.
        if (_nameEditedByUser) return;
        // Each kind has its own fallback when its source is empty, for example "Cámara" with no
        // device or "YouTube" before a title is detected. A color text of "#ff0000" gives "Color
        // #FF0000".
        var suggested = Kind switch
        {
            InputKind.Video or InputKind.Image => Path.GetFileNameWithoutExtension(TxtFile.Text.Trim()),
            InputKind.Camera => string.IsNullOrEmpty(CameraPanel.Device) ? "Cámara" : CameraPanel.Device!,
            InputKind.Stream => StreamName(TxtUrl.Text.Trim()),
            InputKind.Microphone => (CmbMic.SelectedItem as MicChoice)?.Name ?? "Micrófono",
            InputKind.Color => "Color " + TxtColor.Text.Trim().ToUpperInvariant(),
            InputKind.YouTube => _youTubeTitle ?? "YouTube",
            InputKind.VirtualSet => SetPanel.Selected?.Name ?? "Set virtual",
            InputKind.Ndi => NdiPanel.SuggestedName,
            InputKind.WindowCapture => CapturePanel.SuggestedName,
            _ => ""
        };
        _settingName = true;
        TxtName.Text = suggested;
        _settingName = false;
    }

    private static string StreamName(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "Stream";
        return (uri.Scheme.ToUpperInvariant() + " " + uri.Host).Trim();
    }

    private void Color_Changed(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building controls; the
        // constructor calls UpdateSwatch itself afterwards.
        if (!IsInitialized) return;
        UpdateSwatch();
        SuggestName();
    }

    /// <summary>
    /// Any text that WPF's ColorConverter accepts paints the swatch; on a FormatException the
    /// background becomes null, and Ok_Click reads that null as an invalid color.
    /// </summary>
    private void UpdateSwatch()
    {
        try
        {
            ColorSwatch.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                    .ConvertFromString(TxtColor.Text.Trim()));
        }
        catch (FormatException) { ColorSwatch.Background = null; }
    }

    private void QuickColor_Click(object sender, RoutedEventArgs e)
    {
        // Quick-color buttons carry their color in Tag; setting the text raises Color_Changed,
        // which updates the swatch and the name.
        if (sender is Button { Tag: string color }) TxtColor.Text = color;
    }

    /// <summary>
    /// async void because it awaits YouTube detection and download; every early return leaves the
    /// dialog open with no message of its own.
    /// </summary>
    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var kind = Kind;
        if (kind == InputKind.YouTube && YouTubePanel.Busy) return;
        // Loop and AFV come from the checkboxes for every kind; Microphone and YouTube then
        // overwrite them.
        var definition = new InputDefinition
        {
            Kind = kind,
            Name = TxtName.Text.Trim(),
            AudioFollowsVideo = ChkAfv.IsChecked == true,
            Loop = ChkLoop.IsChecked == true
        };
        // Holds the first validation message. Pro-gate refusals return directly instead of setting
        // it.
        string? problem = null;
        switch (kind)
        {
            case InputKind.Video:
                definition.Source = TxtFile.Text.Trim();
                definition.UseAlpha = ChkFileAlpha.IsChecked == true;
                if (!File.Exists(definition.Source)) problem = "El archivo no existe.";
                break;
            case InputKind.Image:
                definition.Source = TxtFile.Text.Trim();
                if (!File.Exists(definition.Source))
                {
                    problem = "El archivo no existe.";
                    break;
                }
                // The usable path may differ from the chosen file; null means the format cannot be
                // used.
                var usable = Helpers.SafeImage.UsablePath(definition.Source);
                if (usable != null) definition.Source = usable;
                else problem = "Ese formato de imagen no se puede usar: guárdala como JPG o PNG.";
                break;
            case InputKind.Camera:
                problem = CameraPanel.Apply(definition);
                break;
            case InputKind.Stream:
                definition.Source = TxtUrl.Text.Trim();
                definition.NetworkCachingMs = int.Parse((string)((ComboBoxItem)CmbCaching.SelectedItem).Tag);
                // Only the presence of a scheme separator is checked here.
                if (!definition.Source.Contains("://"))
                    problem = "Escribe una dirección completa (srt://, rtmp://, udp://, https://…).";
                break;
            case InputKind.Microphone:
                definition.Source = (CmbMic.SelectedItem as MicChoice)?.Id ?? "";
                // Microphones never use audio-follows-video, whatever the hidden checkbox says.
                definition.AudioFollowsVideo = false;
                definition.DucksMusic = ChkDuck.IsChecked == true;
                if (definition.Source.Length == 0) problem = "Elige un micrófono o una entrada de línea.";
                break;
            case InputKind.Color:
                definition.Color = TxtColor.Text.Trim();
                // Relies on UpdateSwatch having nulled the swatch for text it could not parse.
                if (ColorSwatch.Background is null) problem = "El color debe tener el formato #RRGGBB.";
                break;
            case InputKind.VirtualSet:
                // The Pro check only applies when the entry is new or is being changed into a set;
                // without a Window owner it is skipped.
                if (_editingKind != InputKind.VirtualSet)
                    if (Owner is Window setOwner && !Controllers.ProGate.For(setOwner).VirtualSets())
                        return;
                definition.Source = SetPanel.Selected?.Folder ?? "";
                definition.SetBoxes = SetPanel.Boxes;
                if (definition.Source.Length == 0) problem = "Elige un set (o impórtalo con «Agregar carpeta…»).";
                break;
            case InputKind.WindowCapture:
                // Build returns null and fills problem when the capture settings are incomplete.
                definition.Capture = CapturePanel.Build(out problem);
                if (definition.Capture != null)
                    definition.Source = Views.WindowCaptureInputPanel.Describe(definition.Capture);
                break;
            case InputKind.Ndi:
                if (_editingKind != InputKind.Ndi)
                    if (Owner is Window ndiOwner && !Controllers.ProGate.For(ndiOwner).Ndi())
                        return;
                definition.Source = NdiPanel.Source;
                definition.NdiGroups = NdiPanel.Groups;
                definition.Quality = NdiPanel.Quality;
                definition.UseAlpha = NdiPanel.UseAlpha;
                if (definition.Source.Length == 0)
                    problem = "Elige una fuente de la lista o escríbela (nombre «PC (Fuente)» o IP:puerto).";
                break;
            case InputKind.YouTube:
                if (_editingKind != InputKind.YouTube)
                    if (Owner is Window ytOwner && !Controllers.ProGate.For(ytOwner).YouTube())
                        return;
                // Entered without detecting: detect first.
                bool needsDetect = YouTubePanel.Info is null
                    && !await YouTubePanel.DetectAsync(null);
                if (needsDetect) return;
                definition.Loop = YouTubePanel.Loop;
                if (YouTubePanel.Download)
                {
                    if (Owner is Window downloadOwner && !Controllers.ProGate.For(downloadOwner).YouTubeDownload())
                        return;
                    // OK is disabled during the download so a second click cannot start another
                    // one; a null file means the download did not produce a file and the dialog
                    // stays open.
                    BtnOk.IsEnabled = false;
                    var file = await YouTubePanel.DownloadAsync();
                    BtnOk.IsEnabled = true;
                    if (file is null) return;
                    // A downloaded video is saved as a plain Video entry pointing at the local
                    // file, not as a YouTube entry.
                    definition.Kind = InputKind.Video;
                    definition.Source = file;
                }
                else
                {
                    definition.Source = YouTubePanel.Source;
                    definition.Quality = YouTubePanel.Quality;
                }
                if (string.IsNullOrWhiteSpace(definition.Name))
                    definition.Name = _youTubeTitle ?? "YouTube";
                break;
        }
        // The blank-name message is only used when no kind-specific problem was found, so the more
        // specific message is shown first.
        if (string.IsNullOrWhiteSpace(definition.Name) && problem == null)
            problem = "Escribe un nombre para la entrada.";
        if (problem != null)
        {
            ThemedMessageBox.Show(this, problem, "Agregar entrada",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Result is stored before DialogResult because setting DialogResult closes the dialog and
        // the caller reads Result afterwards.
        Result = definition;
        DialogResult = true;
    }
}
