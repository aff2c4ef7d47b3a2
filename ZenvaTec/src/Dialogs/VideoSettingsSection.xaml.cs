using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Dialogs;

// Sección "Programa de video" de AppSettingsDialog:
//   • Programa de video · Resolución y Velocidad · el tamaño y la cadencia de
//     todo lo que sale por las salidas físicas y por el MJPEG del escritorio remoto;
//   • Rendimiento y hardware: la PC que detectó ZenvaTec (CPU/RAM/GPU) y el modo:
//     Automático decide según la PC real; Máximo rendimiento para la PC-TV dedicada;
//     Bajo consumo para una compu de oficina que también hace otras cosas.
// La descripción del modo elegido refleja en vivo lo que la PC real obtuvo.
public partial class VideoSettingsSection : UserControl
{
    private HardwareInfo _hardware = null!;
    private string _mode = "Auto";

    public VideoSettingsSection() => InitializeComponent();

    // Fires when the program size changes.
    public event Action<string>? ProgramResolutionChanged;

    /// <summary>
    /// A SelectedIndex of -1 (nothing selected) maps to the first resolution.
    /// </summary>
    public string ProgramResolution =>
        OutputManager.Resolutions[Math.Max(0, CboProgramResolution.SelectedIndex)];

    // Estado del compositor de GPU (lo pone la ventana de ajustes al aplicar).
    public string ComposerStatus { set => TxtComposer.Text = value; }

    // True while the outputs are active: shows the hint line under the program size and frame rate.
    public bool OutputsActive
    {
        set => TxtProgramPending.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Load(AppSettings s, HardwareInfo hardware)
    {
        _hardware = hardware;
        // A stored resolution that is not in the list gives IndexOf -1, which is clamped to the
        // first entry.
        CboProgramResolution.SelectedIndex = Math.Max(0, Array.IndexOf(OutputManager.Resolutions, s.ProgramResolution));
        // These indexes must match the order of items in the XAML (30, 25, 60, 50). Any other
        // stored rate shows as 30 fps, and Save writes it back as 30.
        CboProgramFps.SelectedIndex = s.ProgramFps switch { 25 => 1, 60 => 2, 50 => 3, _ => 0 };

        TxtHardware.Text = $"{hardware.CpuName}\n{hardware.LogicalCores} núcleos · {hardware.RamGb:0} GB de RAM" +
            (hardware.Gpus.Count > 0 ? "\n" + string.Join("\n", hardware.Gpus) : "");

        _mode = s.PerformanceMode;
        (new[] { RdoAuto, RdoSaver, RdoBalanced, RdoMax }.FirstOrDefault(r => (string)r.Tag == _mode) ?? RdoAuto)
            .IsChecked = true;
        // Called explicitly because Checked does not fire when the matching radio was already
        // checked.
        ShowModeDetail();
        ChkGpuDecoding.IsChecked = s.GpuDecoding;   // aceleración por GPU del decodificador
        ChkGpuCompose.IsChecked = s.GpuCompose;     // mezclador de GPU
    }

    public void Save(AppSettings s)
    {
        s.ProgramResolution = ProgramResolution;
        s.ProgramFps = CboProgramFps.SelectedIndex switch { 1 => 25, 2 => 60, 3 => 50, _ => 30 };
        s.PerformanceMode = _mode;
        s.GpuDecoding = ChkGpuDecoding.IsChecked == true;
        s.GpuCompose = ChkGpuCompose.IsChecked == true;
    }

    private void ProgramResolution_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection (-1) raises no event.
        if (CboProgramResolution.SelectedIndex >= 0)
            ProgramResolutionChanged?.Invoke(ProgramResolution);
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton r && r.Tag is string m) _mode = m;
        ShowModeDetail();
    }

    private void ShowModeDetail()
    {
        // Checked can fire before Load has supplied the hardware info, so nothing is shown until
        // then.
        if (TxtModeDetail == null || _hardware == null) return;
        var profile = Performance.Resolve(_mode, _hardware);
        // The Auto label always shows what Auto resolves to on this PC, even when another mode is
        // selected.
        RdoAuto.Content = "Automático (recomendado) — esta PC: " + Performance.Resolve("Auto", _hardware).Name;
        TxtModeDetail.Text = (_mode == "Auto" ? $"Se usa «{profile.Name}». " : "") + profile.Description;
    }
}
