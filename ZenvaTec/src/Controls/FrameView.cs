using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Video;
using ZenvaTec.Services;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace ZenvaTec.Controls;

/// <summary>Monitor de vídeo: toma el último frame de una fuente y lo pinta a una
/// tasa acotada independiente de la señal.</summary>
public sealed class FrameView : Image
{
    /// <summary>
    /// A new source drops every buffer and re-checks whether the timer should run.
    /// </summary>
    public static readonly DependencyProperty FrameSourceProperty =
        DependencyProperty.Register(nameof(FrameSource), typeof(IFrameSource),
            typeof(FrameView), new PropertyMetadata(null,
                (d, _) => ((FrameView)d).OnSourceChanged()));

    public IFrameSource? FrameSource
    {
        get => (IFrameSource?)GetValue(FrameSourceProperty);
        set => SetValue(FrameSourceProperty, value);
    }

    public int Fps { get; set; } = 30;

    /// <summary>Rol del monitor: los monitores de la cabina siguen la tasa global
    /// de su tipo (programa, vista previa o miniaturas); <see cref="Fps"/> es el
    /// respaldo de los monitores que no declaran rol.</summary>
    public MonitorRole Role { get; set; }

    /// <summary>
    /// Read again on every start and on every performance change, so a role's rate can change while
    /// the monitor is running.
    /// </summary>
    private int EffectiveFps => Role switch
    {
        MonitorRole.Program => Performance.Current.ProgramFps,
        MonitorRole.Preview => Performance.Current.PreviewFps,
        MonitorRole.Thumbnail => Performance.Current.ThumbnailFps,
        _ => Fps,
    };

    /// <summary>Factor de reducción del pintado: 1 = resolución completa,
    /// 2 = la mitad, 4 = un cuarto. 0 (por defecto) elige solo en cada frame:
    /// reduce hasta dejar aprox. una columna de vídeo por píxel de pantalla.
    /// Un valor positivo lo fija.</summary>
    public int Scale { get; set; }

    /// <summary>Reducción efectiva para este formato, limitada a 1..8; un formato
    /// de menos píxeles que la superficie no se reduce por debajo de uno.</summary>
    private int EffectiveScale(VideoFormat format)
    {
        if (Scale > 0)
            return Math.Clamp(Scale, 1, 8);
        // ActualWidth is in device-independent units; the DPI factor turns it into physical
        // pixels. Example: 1920 columns in 480 units at 150% gives 720 px, 1920/720 = 2.67, so the
        // factor is 2.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Before layout the width is 0; the floor of 1 avoids dividing by zero, and the clamp then
        // caps the factor at 8.
        var width = Math.Max(1, ActualWidth * dpi);
        return Math.Clamp((int)(format.Width / width), 1, 8);
    }

    private readonly Timer _timer;
    private VideoFormat? _format;
    private FrameBuffer? _full;     // frame a resolución completa
    private FrameBuffer? _small;    // frame reducido para pintar
    private WriteableBitmap? _bitmap;
    private long _lastTimestamp = -1;
    private bool _showingBlack;
    private Window? _window;

    /// <summary>Vigila el estado de la ventana dueña: al minimizarse, el
    /// temporizador se para.</summary>
    private void WatchWindow(Window? window)
    {
        // Without this guard a repeated Loaded would subscribe twice. Leaving the old window also
        // stops it from holding this control alive.
        if (_window == window) return;
        if (_window != null) _window.StateChanged -= OnWindowStateChanged;
        _window = window;
        if (_window != null) _window.StateChanged += OnWindowStateChanged;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e) => UpdateHook();

    public FrameView()
    {
        Stretch = Stretch.Fill;
        // Stretch.Fill rescales the reduced bitmap to the control size on every render, and low
        // quality keeps that cheap.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
        _timer = new Timer(System.Windows.Threading.DispatcherPriority.Render);
        _timer.Tick += (_, _) => ShowFrame();
        IsVisibleChanged += (_, _) => UpdateHook();
        // Loaded can fire again after Unloaded, so each one re-attaches what the other detaches.
        Unloaded += (_, _) => { Unhook(); WatchWindow(null); };
        Loaded += (_, _) =>
        {
            WatchWindow(Window.GetWindow(this));
            UpdateHook();
        };
    }

    private void OnSourceChanged()
    {
        ReleaseBuffers();
        if (FrameSource == null)
            Source = null;
        UpdateHook();
    }

    private void UpdateHook()
    {
        // A window that is still null counts as not minimized.
        if (IsVisible && FrameSource != null && _window?.WindowState != WindowState.Minimized)
            Hook();
        else
            Unhook();
    }

    /// <summary>Ajusta el intervalo y arranca el temporizador; <see cref="Unhook"/> lo
    /// para y suelta la suscripción a los cambios de rendimiento.</summary>
    private void Hook()
    {
        // Set even while running so a role change applies at once. Zero or negative rates become 1
        // fps (1000 ms); 25 fps gives 40 ms.
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, EffectiveFps));
        // The early return keeps exactly one Performance subscription per running timer, matching
        // Unhook, which detaches only when the timer was running.
        if (_timer.IsEnabled) return;
        Performance.Changed += OnPerformanceChanged;
        _timer.Start();
    }

    private void Unhook()
    {
        if (!_timer.IsEnabled) return;
        _timer.Stop();
        Performance.Changed -= OnPerformanceChanged;
    }

    private void OnPerformanceChanged()
    {
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, EffectiveFps));
    }

    private void ShowFrame()
    {
        var source = FrameSource;
        if (source == null) return;

        // Mismo formato que el último frame visto: los buffers y el bitmap se
        // reutilizan.
        if (_format != source.Format)
        {
            ReleaseBuffers();
            _format = source.Format;
        }
        _full ??= new FrameBuffer(_format);

        // Un frame con la misma marca de tiempo ya pintada no se vuelve a pintar.
        if (source.TryCopyFrame(_full))
        {
            // The bitmap check forces a paint whenever none exists yet.
            if (_full.TimestampUs == _lastTimestamp && _bitmap != null) return;
            _lastTimestamp = _full.TimestampUs;
            _showingBlack = false;
        }
        else
        {
            // Sin señal útil, la misma salida negra se pinta una sola vez.
            if (_showingBlack && _bitmap != null) return;
            _full.Clear();
            _full.TimestampUs = long.MinValue;
            _showingBlack = true;
            _lastTimestamp = -1;  // la próxima señal se pinta aunque coincida el reloj
        }

        // Se pinta reducido cuando el factor efectivo pasa de 1: el pintado copia
        // menos píxeles, no la imagen entera.
        var shown = _full;
        var scale = EffectiveScale(_format);
        if (scale > 1)
        {
            // Sizes come from integer division: 1920x1080 at factor 3 gives 640x360.
            if (_small == null || _small.Width != _format.Width / scale)
            {
                _small?.Dispose();
                _small = new FrameBuffer(_format.Width / scale, _format.Height / scale);
            }
            FrameOps.Downscale(_full, _small);
            shown = _small;
        }

        // A new bitmap is made only when the painted size changes, for example when the automatic
        // factor shifts after a resize.
        if (_bitmap == null || _bitmap.PixelWidth != shown.Width ||
            _bitmap.PixelHeight != shown.Height)
        {
            _bitmap = new WriteableBitmap(shown.Width, shown.Height, 96, 96,
                PixelFormats.Bgr32, null);
            Source = _bitmap;
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, shown.Width, shown.Height),
            shown.Data, shown.Bytes, shown.Stride);
    }

    private void ReleaseBuffers()
    {
        _full?.Dispose();
        _full = null;
        _small?.Dispose();
        _small = null;
        _format = null;
        // The bitmap is dropped, not cleared, so the image keeps showing it until ShowFrame sets a
        // new one.
        _bitmap = null;
        _lastTimestamp = -1;
        _showingBlack = false;
    }
}
