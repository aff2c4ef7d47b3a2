/*
 * Edits the capture options of one block in a WPF panel: the controls are filled from saved
 * options, and the options are read back out of them. The constructor lists the active audio
 * outputs, and Load copies saved options into the controls and keeps them in _existing. Open
 * builds the target list once, and later switches between window and screen rebuild it. Each
 * Refresh lists the targets, restores a selection (using _existing when nothing else matches) and
 * renders previews on a background task. Build turns the controls back into a
 * WindowCaptureOptions, or returns null with a message for the user.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Inputs.Capture;

namespace ZenvaTec.Views;

/// <summary>What goes inside a Window capture block: pick a window or a
/// whole screen (with a live preview), how to scale it, and how much of its
/// sound to bring along.</summary>
public partial class WindowCaptureInputPanel : UserControl
{
    /// <summary>Width of each window's preview in the list; the ratio of the
    /// window shows through, so tall and wide windows look right.</summary>
    private const int ThumbWidth = 268;

    /// <summary>
    /// Options loaded for editing; Refresh uses them to land on the saved target and Build uses
    /// them to keep a saved window that is not open.
    /// </summary>
    private WindowCaptureOptions? _existing;
    private bool _loaded;
    /// <summary>Up-to-date rendering cancels its stale results: every refresh
    /// starts a new generation and any render from an older one is discarded
    /// instead of applied on top of the new list.</summary>
    private int _refreshId;

    public WindowCaptureInputPanel()
    {
        InitializeComponent();
        // Without app-audio capture the app option is disabled and index 1 is selected in its
        // place.
        if (!WindowCaptureSource.CanCaptureAppAudio)
        {
            AudioApp.IsEnabled = false;
            CmbAudio.SelectedIndex = 1; // computer's output
            TxtAudioNote.Visibility = Visibility.Visible;
        }

        var outputs = Outputs();
        CmbReturn.ItemsSource = outputs;
        // Prefers an output whose name starts with a fixed prefix, falls back to the first one,
        // and leaves no selection when the list is empty.
        CmbReturn.SelectedItem =
            outputs.FirstOrDefault(o => o.Name.StartsWith("CABLE Input", StringComparison.OrdinalIgnoreCase))
            ?? outputs.FirstOrDefault();
    }

    /// <summary>Picking a target is the signal to fill in the name.</summary>
    public event Action? TargetChosen;

    /// <summary>Suggested block name: the chosen window or screen.</summary>
    public string SuggestedName =>
        (TargetList.SelectedItem as TargetItem)?.Title ?? _existing?.WindowTitle ?? "Captura";

    /// <summary>Builds the list the first time the block is opened — capturing
    /// a preview of every window takes the time the dialog would otherwise
    /// spend on its first paint.</summary>
    public void Open()
    {
        // Only the first call builds the list; later rebuilds come from Target_Changed and the
        // refresh button.
        if (_loaded) return;
        _loaded = true;
        Refresh();
    }

    public void Load(InputDefinition existing)
    {
        // A definition with no capture options is edited as default options.
        var o = existing.Capture ?? new WindowCaptureOptions();
        _existing = o;
        (o.Target == CaptureTarget.Monitor ? RbMonitor : RbWindow).IsChecked = true;
        ChkContentOnly.IsChecked = o.ContentOnly;
        ChkCursor.IsChecked = o.ShowCursor;
        ChkFollow.IsChecked = o.FollowResize;
        // Buckets the frame rate: 15 or less becomes index 0, 60 or more becomes index 2, and
        // anything else becomes 1. A saved 24 shows as index 1, which Build writes back as 30.
        CmbFps.SelectedIndex = o.Fps <= 15 ? 0 : o.Fps >= 60 ? 2 : 1;
        TxtCropL.Text = o.CropLeft.ToString();
        TxtCropT.Text = o.CropTop.ToString();
        TxtCropR.Text = o.CropRight.ToString();
        TxtCropB.Text = o.CropBottom.ToString();
        // The combo index is cast straight from the CaptureAudio value, so the combo items must
        // follow the enum order.
        CmbAudio.SelectedIndex = (int)o.Audio;
        // If the saved device id is not found, the constructor's default stays selected, but the
        // checkbox is still ticked.
        if (o.ReturnDevice.Length > 0 && CmbReturn.ItemsSource is IEnumerable<OutputChoice> outputs)
        {
            CmbReturn.SelectedItem = outputs.FirstOrDefault(c => c.Id == o.ReturnDevice)
                                     ?? CmbReturn.SelectedItem;
            ChkReturn.IsChecked = true;
        }
    }

    private bool IsMonitor => RbMonitor.IsChecked == true;

    private void Target_Changed(object? sender, EventArgs e)
    {
        // Radio events can fire while InitializeComponent is still running, before the other named
        // controls are set.
        if (!IsInitialized) return;
        AudioApp.IsEnabled = !IsMonitor && WindowCaptureSource.CanCaptureAppAudio;
        // App audio is never kept for a screen, so a selection on index 0 moves to index 1.
        if (!AudioApp.IsEnabled && CmbAudio.SelectedIndex == 0) CmbAudio.SelectedIndex = 1;
        ChkContentOnly.IsEnabled = ChkFollow.IsEnabled = !IsMonitor;
        if (_loaded) Refresh();
    }

    private void Refresh_Click(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        // Background renders compare this id with the field to detect that a newer refresh has
        // started.
        var id = ++_refreshId;
        var previous = TargetList.SelectedItem as TargetItem;
        List<TargetItem> items;
        if (IsMonitor)
        {
            items = CaptureTargets.Monitors()
                .Select(m =>
                {
                    var name = $"Pantalla {m.Number}";
                    return new TargetItem(name,
                        $"{m.Width}x{m.Height}{(m.Primary ? " · principal" : "")}", null, m);
                })
                .ToList();
        }
        else
        {
            items = CaptureTargets.Windows()
                .Select(w => new TargetItem(w.Title, w.ProcessName, w, null))
                .ToList();
        }

        TargetList.ItemsSource = items;
        // Matches by Key, meaning the window handle or the monitor device name, so a refresh keeps
        // the current pick when that target still exists.
        var keep = previous == null ? null : items.FirstOrDefault(i => i.Key == previous.Key);
        // Re-opening the editor: land on what the block had.
        if (keep == null && _existing != null)
        {
            // Matching by device name comes first, and the monitor number is the fallback when
            // device names change.
            if (IsMonitor)
                keep = items.FirstOrDefault(i => i.Monitor!.DeviceName == _existing.MonitorDevice)
                       ?? items.FirstOrDefault(i => i.Monitor!.Number == _existing.MonitorNumber);
            else if (CaptureTargets.FindWindow(_existing) is { } w)
                keep = items.FirstOrDefault(i => i.Window!.Handle == w.Handle);
        }

        // Screens default to the first one, while windows stay unselected so that nothing is
        // picked silently.
        TargetList.SelectedItem = keep ?? (IsMonitor ? items.FirstOrDefault() : null);

        // Remember the window even while it is missing; capture waits for it.
        var missing = !IsMonitor && _existing != null && keep == null &&
                      _existing.Target == CaptureTarget.Window;
        // Shown only for a saved window target that has no match in the new list.
        TxtMissing.Text = missing
            ? $"«{_existing!.WindowTitle}» no está abierta: se conecta sola cuando se abra, o elige otra."
            : "";
        TxtMissing.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        // An empty window list overrides the missing-window text with a hint to refresh.
        if (!IsMonitor && items.Count == 0)
        {
            TxtMissing.Text = "No hay ventanas para capturar: abre el programa y aprieta Actualizar.";
            TxtMissing.Visibility = Visibility.Visible;
        }

        // Renders the previews in list order off the UI thread, and each one is applied as soon as
        // it is ready.
        _ = Task.Run(() =>
        {
            foreach (var item in items)
            {
                // A newer refresh has replaced the list, so the rest of this one is abandoned.
                if (id != _refreshId) break;
                var thumb = item.Window != null
                    ? CaptureTargets.WindowThumbnail(item.Window.Handle, ThumbWidth)
                    : CaptureTargets.MonitorThumbnail(item.Monitor, ThumbWidth);
                // A failed thumbnail is skipped, and that row keeps no preview.
                if (thumb is not (var pixels, var w, var h)) continue;
                // Bgr32 uses 4 bytes per pixel, so the stride is w * 4; a 268-pixel-wide preview
                // has rows of 1072 bytes.
                var bitmap = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32,
                    null, pixels, w * 4);
                // Freezing makes the bitmap usable from the UI thread even though it was created
                // on this worker.
                bitmap.Freeze();
                // The setter raises PropertyChanged, so the bound row updates without rebuilding
                // the list.
                Dispatcher.BeginInvoke(() => item.Thumbnail = bitmap);
            }
        });
    }

    private void TargetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any real selection replaces the missing-window notice.
        if (TargetList.SelectedItem != null) TxtMissing.Visibility = Visibility.Collapsed;
        TargetChosen?.Invoke();
    }

    private void Return_Changed(object? sender, EventArgs e)
        => CmbReturn.IsEnabled = ChkReturn.IsChecked == true;

    public WindowCaptureOptions? Build(out string? problem)
    {
        problem = null;
        var item = TargetList.SelectedItem as TargetItem;
        // Math.Max turns a SelectedIndex of -1 (no selection) into the first CaptureAudio value.
        // The return device is an empty string when the checkbox is off or nothing is selected.
        var o = new WindowCaptureOptions
        {
            Fps = CmbFps.SelectedIndex switch { 0 => 15, 2 => 60, _ => 30 },
            ShowCursor = ChkCursor.IsChecked == true,
            ContentOnly = ChkContentOnly.IsChecked == true,
            FollowResize = ChkFollow.IsChecked == true,
            CropLeft = Pixels(TxtCropL),
            CropTop = Pixels(TxtCropT),
            CropRight = Pixels(TxtCropR),
            CropBottom = Pixels(TxtCropB),
            Audio = (CaptureAudio)Math.Max(0, CmbAudio.SelectedIndex),
            ReturnDevice = ChkReturn.IsChecked == true
                ? (CmbReturn.SelectedItem as OutputChoice)?.Id ?? ""
                : ""
        };

        if (IsMonitor)
        {
            // A screen target requires a selected monitor, because there is no fallback to saved
            // options.
            if (item?.Monitor is not { } m) { problem = "Elige una pantalla."; return null; }
            return o with
            {
                Target = CaptureTarget.Monitor,
                MonitorDevice = m.DeviceName,
                MonitorNumber = m.Number
            };
        }

        // A selected window stores its process, class, title and handle, so capture can find it
        // again.
        if (item?.Window is { } w)
            return o with
            {
                Target = CaptureTarget.Window,
                ProcessName = w.ProcessName,
                WindowClass = w.ClassName,
                WindowTitle = w.Title,
                WindowHandle = w.Handle.ToInt64()
            };
        // Nothing picked but an existing pick to keep (reopened while missing).
        if (_existing is { Target: CaptureTarget.Window, ProcessName.Length: > 0 })
            return o with
            {
                Target = CaptureTarget.Window,
                ProcessName = _existing.ProcessName,
                WindowClass = _existing.WindowClass,
                WindowTitle = _existing.WindowTitle,
                WindowHandle = _existing.WindowHandle
            };
        // Reached when the window mode has neither a pick nor a saved window with a process name.
        problem = "Elige una ventana de la lista (si no aparece, ábrela y aprieta Actualizar).";
        return null;
    }

    /// <summary>
    /// Builds a one-line summary from saved options; it uses only the fields of the chosen target
    /// type.
    /// </summary>
    public static string Describe(WindowCaptureOptions o)
        => o.Target == CaptureTarget.Monitor
            ? $"Pantalla {o.MonitorNumber}"
            : $"{o.WindowTitle} ({o.ProcessName})";

    /// <summary>
    /// Text that is not a number counts as 0, and values are clamped to 0..4000: "-5" becomes 0 and
    /// "5000" becomes 4000.
    /// </summary>
    private static int Pixels(TextBox box)
        => int.TryParse(box.Text.Trim(), out var v) ? Math.Clamp(v, 0, 4000) : 0;

    /// <summary>
    /// Lists the active playback endpoints with NAudio, and any failure while listing them yields
    /// an empty list.
    /// </summary>
    private static List<OutputChoice> Outputs()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(
                    NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active)
                .Select(d => new OutputChoice(d.ID, d.FriendlyName))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>One window (or screen) row: preview, title, program.</summary>
    private sealed class TargetItem : INotifyPropertyChanged
    {
        private ImageSource? _thumbnail;

        public TargetItem(string title, string program, CaptureWindow? window, CaptureMonitor? monitor)
        {
            Title = title;
            Program = program;
            Window = window;
            Monitor = monitor;
        }

        public string Title { get; }
        public string Program { get; }
        public CaptureWindow? Window { get; }
        public CaptureMonitor? Monitor { get; }

        /// <summary>
        /// Windows get a second line with the program and size, while screens fit on one line.
        /// </summary>
        public string Detail => Window != null
            ? $"{Title}\n{Program} · {Window.Width}x{Window.Height}"
            : $"{Title} · {Program}";

        /// <summary>
        /// This is the identity used to re-find a row after a refresh; for screens, Monitor is
        /// assumed set because Window is null.
        /// </summary>
        public string Key => Window != null ? Window.Handle.ToString() : Monitor!.DeviceName;

        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            // Raises the change notification for the Thumbnail property name.
            set { _thumbnail = value; Changed(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed record OutputChoice(string Id, string Name)
    {
        /// <summary>
        /// The combo box shows this text, so the friendly name appears instead of the device id.
        /// </summary>
        public override string ToString() => Name;
    }
}
