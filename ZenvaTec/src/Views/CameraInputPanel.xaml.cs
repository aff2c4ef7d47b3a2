/*
 * Lets the user pick a video capture device, an optional audio device and, from the camera's
 * declared modes, a size, pixel format and frame rate, and writes them into an InputDefinition.
 * Load keeps the definition as pending and calls LoadModes, which queries the camera's modes off
 * the UI thread and fills the size list when the newest query returns, restoring the pending
 * choice once. A size change rebuilds the format list, and a size or format change rebuilds the
 * frame-rate list. Apply copies the selections back, leaving automatic fields at zero or empty,
 * and returns a message when no device is chosen.
 */
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Dialogs;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Views;

/// <summary>
/// <para>
/// The configuration panel for an Input of kind Camera (capture).
/// </para>
/// <para>
/// The format the driver offers is what <b>gates</b> whether the video plays, so it is not left hidden: from
/// the device's own declared modes the panel lists sizes, frame rates and pixel formats, and says which one
/// will be chosen on automatic.
/// </para>
/// </summary>
public partial class CameraInputPanel
{
    /// <summary>
    /// Sentinel entry placed first in the size and format lists, and in the frame-rate list when no
    /// size is chosen, compared by value to mean no explicit choice.
    /// </summary>
    private const string Auto = "Automático";

    // Carried across the asynchronous mode query, so the saved choice is restored once the modes arrive.
    private InputDefinition? _pending;
    /// <summary>
    /// Bumped on every LoadModes call, so a query that finishes after a newer one has started is
    /// recognised as stale and dropped.
    /// </summary>
    private int _query;

    public event Action? DeviceChosen;

    public CameraInputPanel()
    {
        InitializeComponent();

        var cameras = CaptureDevices.VideoDevices();
        CmbCamera.ItemsSource = cameras;
        TxtNoCameras.Visibility = cameras.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnProperties.IsEnabled = cameras.Count > 0;

        // The no-audio entry sits at index 0, which Apply turns into an empty AudioDevice.
        CmbAudio.ItemsSource = new[] { "(sin audio)" }
            .Concat(CaptureDevices.AudioDevices()).ToList();
        CmbAudio.SelectedIndex = 0;

        if (cameras.Count > 0) CmbCamera.SelectedIndex = 0;
    }

    public string Device => CmbCamera.SelectedItem as string ?? "";

    public void Load(InputDefinition d)
    {
        _pending = d;

        // A saved device that is not in the current list is put at the front of the list, so it
        // can still be selected and saved back unchanged.
        if (!CmbCamera.Items.Contains(d.Source) && d.Source.Length > 0)
        {
            var items = CmbCamera.Items.OfType<string>().Prepend(d.Source).ToList();
            CmbCamera.ItemsSource = items;
        }
        CmbCamera.SelectedItem = d.Source;
        CmbAudio.SelectedItem = string.IsNullOrEmpty(d.AudioDevice)
            ? CmbAudio.Items[0] : d.AudioDevice;
        // A saved audio device missing from the list leaves the selection null, so it falls back
        // to no audio.
        if (CmbAudio.SelectedItem == null) CmbAudio.SelectedIndex = 0;

        // Called directly because re-selecting the same camera may raise no selection change.
        LoadModes();
    }

    public string? Apply(InputDefinition d)
    {
        d.Source = Device;
        d.AudioDevice = CmbAudio.SelectedIndex <= 0 ? "" : CmbAudio.SelectedItem as string ?? "";
        // Everything starts as automatic (zero or empty) and is only overwritten by concrete
        // choices below.
        d.CameraWidth = d.CameraHeight = 0;
        d.CameraFps = 0;
        d.CameraFormat = "";

        // Frame rate and format are saved only with a concrete size; with the size on automatic
        // all four stay at zero or empty.
        if (CmbSize.SelectedItem is SizeChoice s)
        {
            d.CameraWidth = s.Width;
            d.CameraHeight = s.Height;
            if (CmbFps.SelectedItem is double f) d.CameraFps = f;
            if (CmbFormat.SelectedItem is string fmt && fmt != Auto) d.CameraFormat = fmt;
        }
        return d.Source.Length == 0 ? "Elige un dispositivo de video." : null;
    }

    /// <summary>
    /// Value equality lets Distinct merge modes that share a size, and ToString gives the list
    /// text, for example "1280 x 720".
    /// </summary>
    private sealed record SizeChoice(int Width, int Height)
    { public override string ToString() => $"{Width} x {Height}"; }

    // ---------- Modes ----------

    private IReadOnlyList<CameraMode> _modes = Array.Empty<CameraMode>();

    private void Camera_Changed(object sender, SelectionChangedEventArgs e)
    {
        LoadModes();
        DeviceChosen?.Invoke();
    }

    private async void LoadModes()
    {
        var device = Device;
        var query = ++_query;

        // The lists are reset before awaiting, so modes of the previous camera are never offered
        // for the new one.
        _modes = Array.Empty<CameraMode>();
        CmbSize.ItemsSource = new object[] { Auto };
        CmbSize.SelectedIndex = 0;
        TxtModes.Text = device.Length > 0 ? "Consultando a la cámara…" : "";
        if (device.Length == 0) return;

        var modes = await Task.Run(() => CaptureDevices.Modes(device));
        if (query != _query) return; // another device was chosen while this one was waiting

        _modes = modes;
        var sizes = modes.Select(m => new SizeChoice(m.Width, m.Height)).Distinct().ToList();
        CmbSize.ItemsSource = new object[] { Auto }.Concat(sizes).ToList();

        TxtModes.Text = modes.Count == 0
            ? "La cámara no dijo qué formatos tiene: se abre en automático."
            : CaptureDevices.AutoMode(modes) is { } best
                ? "Automático elige " + CaptureDevices.Describe(best.Mode.Width, best.Mode.Height, best.Mode.Format, best.Fps) + "."
                : "";

        // Restore what the InputDefinition said, once -- later the user decides.
        var p = _pending; _pending = null;
        // Restores only when the pending definition names this same device and has a size; the
        // size goes first because the format and frame-rate lists are built from it.
        if (p != null && p.Source == device && p.CameraWidth > 0)
        {
            // A saved size the camera no longer declares falls back to automatic.
            CmbSize.SelectedItem = sizes.FirstOrDefault(s => s.Width == p.CameraWidth && s.Height == p.CameraHeight) ?? (object)Auto;
            if (p.CameraFormat.Length > 0 && CmbFormat.Items.Contains(p.CameraFormat)) CmbFormat.SelectedItem = p.CameraFormat;
            SelectFps(p.CameraFps);
        }
        else
        {
            CmbSize.SelectedIndex = 0; // automatic
        }
    }

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CmbSize.SelectedItem is SizeChoice s)
        {
            var formats = _modes.Where(m => m.Width == s.Width && m.Height == s.Height)
                                .Select(m => m.Format).Distinct().ToList();
            CmbFormat.ItemsSource = new[] { Auto }.Concat(formats).ToList();
            CmbFormat.IsEnabled = true;
        }
        else
        {
            CmbFormat.ItemsSource = new[] { Auto };
            CmbFormat.IsEnabled = false;
        }
        CmbFormat.SelectedIndex = 0;
        UpdateFps();
    }

    private void Format_Changed(object sender, SelectionChangedEventArgs e) => UpdateFps();

    /// <summary>The frame rates the chosen size is declared with (under the chosen format, if any one is).</summary>
    private void UpdateFps()
    {
        // The current rate is remembered so the nearest one can be reselected after the list is
        // rebuilt; 0 means none was chosen.
        var previous = CmbFps.SelectedItem is double f ? f : 0;

        if (CmbSize.SelectedItem is not SizeChoice s)
        {
            CmbFps.ItemsSource = new object[] { Auto };
            CmbFps.SelectedIndex = 0;
            CmbFps.IsEnabled = false;
            return;
        }

        var format = CmbFormat.SelectedItem as string;
        if (format == Auto) format = null;

        var fps = _modes.Where(m => m.Width == s.Width && m.Height == s.Height
                                    && (format == null || m.Format == format))
                        .SelectMany(m => m.Fps).Distinct().OrderByDescending(x => x).ToList();

        CmbFps.ItemsSource = fps;
        // Shows for example 29.97 as "29.97 cps" and 30 as "30 cps".
        CmbFps.ItemStringFormat = "0.## 'cps'";
        CmbFps.IsEnabled = fps.Count > 0;
        // Without a previous rate, 30 is the target.
        SelectFps(previous > 0 ? previous : 30);
    }

    private void SelectFps(double wanted)
    {
        var fps = CmbFps.Items.OfType<double>().ToList();
        if (fps.Count == 0) return;
        // Picks the closest rate: with 60, 30 and 15 and wanted 25, the distances are 35, 5 and
        // 10, so 30 is chosen; on a tie the earlier (higher) rate wins, since OrderBy keeps list
        // order.
        CmbFps.SelectedItem = fps.OrderBy(x => Math.Abs(x - wanted)).First();
    }

    private void Properties_Click(object sender, RoutedEventArgs e)
    {
        if (Device.Length == 0) return;
        var owner = Window.GetWindow(this);
        // The owner window's handle parents the driver's property dialog; IntPtr.Zero is passed
        // when the panel has no window.
        var hwnd = owner != null ? new System.Windows.Interop.WindowInteropHelper(owner).Handle : IntPtr.Zero;
        if (!CaptureDevices.ShowProperties(Device, hwnd))
            ThemedMessageBox.Show(owner, "Esta cámara no tiene propiedades propias del controlador.", "Propiedades de la cámara",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
