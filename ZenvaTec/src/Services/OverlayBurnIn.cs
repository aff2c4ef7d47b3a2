using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenvaTec.Engine;

namespace ZenvaTec.Services;

/// <summary>
/// Rasteriza el canvas de gráficos y lo hornea sobre el fotograma. El video sale por un
/// WriteableBitmap sin visual propia, así que los cintillos y los recuadros tienen que entrar
/// antes del blit. Se dibuja con RenderTargetBitmap.
/// La tasa sigue a la animación: estático no cuesta nada.
/// </summary>
public sealed class OverlayBurnIn : IDisposable
{
    private readonly Canvas _canvas;
    private readonly MixEngine _engine;
    private VideoFormat _format;
    private FrameBuffer _buffer;
    private readonly DispatcherTimer _timer;
    private RenderTargetBitmap? _bitmap;
    private bool _overlayActive;

    /// <summary>
    /// At least 5 fps (200 ms). At 25 fps the interval is 40 ms. It is read again when Performance
    /// changes.
    /// </summary>
    private static TimeSpan Interval =>
        TimeSpan.FromMilliseconds(1000.0 / Math.Max(5, Performance.Current.GraphicsFps));
    private static readonly TimeSpan FadeWindow = TimeSpan.FromMilliseconds(800);
    private DateTime _fullRateUntil;
    private bool _dirty = true;

    public OverlayBurnIn(Canvas canvas, MixEngine engine, GraphicsService graphics)
    {
        _canvas = canvas;
        _engine = engine;
        // An animated change keeps full rate for 800 ms, so a fade is captured frame by frame.
        graphics.CanvasChanged += animated =>
        {
            _dirty = true;
            if (animated) _fullRateUntil = DateTime.UtcNow + FadeWindow;
        };
        _format = engine.Format;
        _buffer = new FrameBuffer(_format);
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = Interval };
        _timer.Tick += (_, _) => Render();
        Performance.Changed += OnPerformanceChanged;
    }

    private void OnPerformanceChanged() => _timer.Interval = Interval;

    /// <summary>Último tiempo del redibujo, ms (Test).</summary>
    public double LastRenderMs { get; private set; }

    public void Start() => _timer.Start();

    private void Render()
    {
        // An empty canvas clears the overlay once. Later ticks return without work.
        if (_canvas.Children.Count == 0)
        {
            if (_overlayActive)
            {
                _engine.Video.SetOverlay(null);
                _overlayActive = false;
            }
            return;
        }
        // Estático y formato sin cambios: el último overlay sigue al aire, hasta que alguien
        // lo invalide. Un elemento animado o una sección que fundió cuentan como cambio.
        if (!_dirty && _overlayActive && _engine.Format == _format
            && DateTime.UtcNow > _fullRateUntil && !HasMovingGraphics()) return;
        // Cleared before rendering, so a change that arrives during this pass forces another pass.
        _dirty = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (_engine.Format != _format)
        {
            _format = _engine.Format;
            _buffer.Dispose();
            _buffer = new FrameBuffer(_format);
            _bitmap = null;
        }

        // Densidad derivada del factor real de escala entre el canvas y el fotograma:
        // el canvas entero llena el formato de salida.
        double dpiX = 96.0 * _format.Width / Math.Max(1, _canvas.Width);
        double dpiY = 96.0 * _format.Height / Math.Max(1, _canvas.Height);
        // The bitmap is reused between ticks. Clear is needed because Render draws over what is
        // already there.
        if (_bitmap == null)
            _bitmap = new RenderTargetBitmap(_format.Width, _format.Height, dpiX, dpiY, PixelFormats.Pbgra32);
        _bitmap.Clear();
        _bitmap.Render(_canvas);
        // Int32Rect.Empty copies the whole bitmap as premultiplied BGRA.
        _bitmap.CopyPixels(System.Windows.Int32Rect.Empty, _buffer.Data, _buffer.Bytes, _buffer.Stride);
        _engine.Video.SetOverlay(_buffer);
        _overlayActive = true;
        // This includes reallocation when the format changed.
        LastRenderMs = sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Un cintillo se mueve solo: un overlay con cintillo debe rasterizarse a plena
    /// tasa aunque el lienzo no lo note.</summary>
    private bool HasMovingGraphics()
    {
        foreach (var child in _canvas.Children)
            if (child is FrameworkElement fe && fe.Tag is string tag && tag.StartsWith("ticker_", StringComparison.Ordinal))
                return true;
        return false;
    }

    public void Dispose()
    {
        // Performance.Changed is static, so this handler would keep the instance alive until
        // removed.
        Performance.Changed -= OnPerformanceChanged;
        _timer.Stop();
        _engine.Video.SetOverlay(null);
        _buffer.Dispose();
    }
}
