/*
 * A settings section that copies recording, backup ("Testigo") and video-encoder options from
 * AppSettings into its controls and writes them back. Load must run first: it stores the settings,
 * the hardware info and the retest callback that ShowEncoders and Detect_Click rely on. LimitTo
 * can then disable recording resolutions larger than the program output. Save writes the controls
 * back, clamping numbers and skipping unparseable ones.
 */
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Controls;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

/// <summary>
/// El módulo de grabación de Settings: carpeta, calidad y el programa de respaldo
/// de turno, en un solo sitio.
/// </summary>
public partial class RecordingSettingsSection : UserControl
{
    /// <summary>
    /// Set by Load; ShowEncoders dereferences these, so calling it before Load would fail.
    /// </summary>
    private AppSettings _settings = null!;
    private HardwareInfo _hardware = null!;
    /// <summary>
    /// Defaults to a no-op so Detect_Click can await it even without a real retest.
    /// </summary>
    private Func<Task> _retestEncoders = () => Task.CompletedTask;

    public RecordingSettingsSection() => InitializeComponent();

    public void Load(AppSettings s, HardwareInfo hardware, Func<Task> retestEncoders)
    {
        _settings = s;
        _hardware = hardware;
        _retestEncoders = retestEncoders;
        TxtFfmpegPath.Text = s.FfmpegPath;
        TxtRecordingFolder.Text = RecordingService.FolderOf(s);
        // Maps the stored text to an index that matches Save: "1080p" gives 0, "480p" gives 2,
        // anything else 1 (720p).
        CboRecordingResolution.SelectedIndex = s.RecordingResolution.Contains("1080") ? 0 : s.RecordingResolution.Contains("480") ? 2 : 1;
        TxtRecordingBitrate.Text = s.RecordingBitrate.ToString();
        ChkWitness.IsChecked = s.WitnessEnabled;
        EditorFields.Select(CboWitnessMode, s.WitnessMode);
        TxtWitnessDays.Text = s.WitnessDays.ToString();
        TxtWitnessFolder.Text = WitnessRecorder.FolderOf(s);
        ShowEncoders();
    }

    /// <summary>Que el grabador no supere la salida del programa (mirar más no cabe).</summary>
    public void LimitTo(string programResolution)
    {
        // Every item whose label does not fit this ceiling is disabled.
        var ceiling = OutputManager.ParseResolution(programResolution, 30);
        foreach (ComboBoxItem item in CboRecordingResolution.Items)
            item.IsEnabled = OutputManager.FitsIn(item.Content as string ?? "", ceiling);
        if (CboRecordingResolution.SelectedItem is ComboBoxItem cur && !cur.IsEnabled)
            CboRecordingResolution.SelectedIndex = Math.Max(0, Array.IndexOf(OutputManager.Resolutions, programResolution));
    }

    /// <summary>Devuelve lo de este módulo al ajuste.</summary>
    public void Save(AppSettings s)
    {
        s.FfmpegPath = TxtFfmpegPath.Text.Trim();
        s.RecordingFolder = TxtRecordingFolder.Text.Trim();
        s.RecordingResolution = CboRecordingResolution.SelectedIndex switch { 0 => "1080p", 2 => "480p", _ => "720p" };
        // Unparseable text keeps the previous value; 60000 is stored as 50000 and 100 as 500.
        if (int.TryParse(TxtRecordingBitrate.Text, out var rb)) s.RecordingBitrate = Math.Clamp(rb, 500, 50000);

        s.WitnessEnabled = ChkWitness.IsChecked == true;
        s.WitnessMode = EditorFields.Value(CboWitnessMode, "Audio");
        // Clamped to 1..3650; unparseable text leaves the setting unchanged.
        if (int.TryParse(TxtWitnessDays.Text, out var wd)) s.WitnessDays = Math.Clamp(wd, 1, 3650);
        var folder = TxtWitnessFolder.Text.Trim();
        // RecordingFolder has already been written, so the default is built from the new folder; a
        // path equal to its "Testigo" subfolder is stored as empty.
        s.WitnessFolder = folder == Path.Combine(RecordingService.FolderOf(s), "Testigo") ? "" : folder;
        // With nothing selected the encoder falls back to "auto".
        s.VideoEncoder = (CboEncoder.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
    }

    private void ShowEncoders()
    {
        var ok = _hardware.HardwareEncoders;
        TxtEncoders.Text =
            $"Placa: {(ok.Count == 0 ? "no disponible (codifica el procesador)." : string.Join(", ", ok.Select(VideoEncoders.DisplayName)) + " — funciona.")}"
            + string.Concat(_settings.EncoderNotes.Select(n => "\n" + n))
            + (_settings.NvencApi != "" ? $"\nControlador NVIDIA: NVENC {_settings.NvencApi} (FFmpeg 8.1 pide 13.0; el de placas antiguas, 11.1)." : "");

        // Keeps the user's current pick across the rebuild; on the first call from Load nothing is
        // selected yet, so the saved encoder is used.
        var choice = (CboEncoder.SelectedItem as ComboBoxItem)?.Tag as string ?? _settings.VideoEncoder;
        CboEncoder.Items.Clear();
        CboEncoder.Items.Add(new ComboBoxItem { Content = $"Automático (ahora: {VideoEncoders.DisplayName(VideoEncoders.Resolve("auto", ok))})", Tag = "auto" });
        CboEncoder.Items.Add(new ComboBoxItem { Content = "Procesador (x264)", Tag = "x264" });
        foreach (var (key, label) in new[] { ("nvenc", "Placa NVIDIA (NVENC)"), ("qsv", "Intel Quick Sync"), ("amf", "Placa AMD (AMF)") })
        {
            var has = ok.Contains(key);
            // Hardware encoders that were not detected stay listed but disabled.
            CboEncoder.Items.Add(new ComboBoxItem { Content = has ? label : $"{label} — no disponible", Tag = key, IsEnabled = has });
        }
        // The previous choice is restored only when it is enabled; otherwise the first item,
        // "auto", is selected.
        CboEncoder.SelectedItem = CboEncoder.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag! == choice && i.IsEnabled) ?? CboEncoder.Items[0];
    }

    private async void Detect_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the retest runs so a second click cannot start another one.
        BtnDetect.IsEnabled = false;
        TxtEncoders.Text = "Probando la codificación por placa…";
        await _retestEncoders();
        // Rebuilds the text and list from the refreshed hardware info and notes.
        ShowEncoders();
        BtnDetect.IsEnabled = true;
    }

    private void BrowseWitnessFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Carpeta de la grabación de respaldo", InitialDirectory = TxtWitnessFolder.Text };
        // Cancelling leaves the text box unchanged.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) TxtWitnessFolder.Text = dlg.FolderName;
    }

    private void BrowseRecordingFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Carpeta para las grabaciones", InitialDirectory = TxtRecordingFolder.Text };
        // The dialog opens at the current folder; only a confirmed choice replaces it.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) TxtRecordingFolder.Text = dlg.FolderName;
    }

    private void BrowseFfmpeg_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "FFmpeg|ffmpeg.exe|Programas|*.exe|Todos|*.*", Title = "Ejecutable de FFmpeg" };
        // Only a confirmed choice replaces the stored FFmpeg path.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) TxtFfmpegPath.Text = dlg.FileName;
    }
}
