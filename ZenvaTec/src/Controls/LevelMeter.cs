/*
 * Draws a level meter as a column or row of coloured segments into one reused bitmap, and
 * separately a ruler of scale marks. Value and Peak are positions on a 0–100 scale; each change
 * reduces them to three segment indices (lit, trail, held peak), and the pixel buffer is repainted
 * only when those indices differ from the last paint. Size, DPI, orientation or segment-size
 * changes rebuild the bitmap in device pixels and force a repaint, after which OnRender just draws
 * that bitmap over the element. The ruler maps its marks through the same MeterScale positions, so
 * at equal height its labels line up with the segments.
 */
using System.Globalization;
using ZenvaTec.Helpers;
using System.Windows;
using Brush = System.Windows.Media.Brush;
using DpiScale = System.Windows.DpiScale;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using System.Windows.Controls;

namespace ZenvaTec.Controls;

/// <summary>
/// Segmented level meter with a held peak marker.
/// </summary>
public sealed class LevelMeter : FrameworkElement
{
    private double _held;                // the held peak, released once PeakHold has passed
    private DateTime _heldAt;
    private WriteableBitmap? _bitmap;    // the drawn segments, reused across renders
    private int _width, _height, _count, _step, _segment;
    private static readonly TimeSpan PeakHold = TimeSpan.FromSeconds(1.5);

    /// <summary>Segment colours, green, then yellow, then red, each computed once as its three
    /// shades rather than rebuilt per segment at every metering pulse.</summary>
    private static readonly uint[] Green = Shades(0x7C, 0xBF, 0x1B), Yellow = Shades(0xED, 0xB8, 0x0F), Red = Shades(0xD1, 0x22, 0x3B);

    /// <summary>The pixel buffer copied into the bitmap on each repaint.</summary>
    private uint[] _pixels = Array.Empty<uint>();

    /// <summary>
    /// Segment indices of the last paint; -2 lies below anything Index returns (at least -1), so
    /// the first Paint always draws.
    /// </summary>
    private (int Live, int TopLive, int HeldAt) _drawn = (-2, -2, -2);

    /// <summary>Dependency property: Value.</summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(double),
        typeof(LevelMeter),
        new PropertyMetadata(0.0, OnLevelChanged));

    /// <summary>Dependency property: Peak.</summary>
    public static readonly DependencyProperty PeakProperty = DependencyProperty.Register(
        nameof(Peak),
        typeof(double),
        typeof(LevelMeter),
        new PropertyMetadata(0.0, OnLevelChanged));

    /// <summary>Dependency property: Orientation.</summary>
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation),
        typeof(Orientation),
        typeof(LevelMeter),
        new FrameworkPropertyMetadata(Orientation.Vertical,
            FrameworkPropertyMetadataOptions.AffectsRender, OnLayoutChanged));

    /// <summary>Dependency property: Background.</summary>
    public static readonly DependencyProperty BackgroundProperty =
        Panel.BackgroundProperty.AddOwner(typeof(LevelMeter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Dependency property: SegmentSize.</summary>
    public static readonly DependencyProperty SegmentSizeProperty = DependencyProperty.Register(
        nameof(SegmentSize),
        typeof(double),
        typeof(LevelMeter),
        new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender, OnLayoutChanged));

    /// <summary>Gets or sets Value.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Gets or sets Peak.</summary>
    public double Peak
    {
        get => (double)GetValue(PeakProperty);
        set => SetValue(PeakProperty, value);
    }

    /// <summary>Gets or sets Orientation.</summary>
    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>Gets or sets Background.</summary>
    public Brush Background
    {
        get => (Brush)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    /// <summary>Gets or sets SegmentSize.</summary>
    public double SegmentSize
    {
        get => (double)GetValue(SegmentSizeProperty);
        set => SetValue(SegmentSizeProperty, value);
    }

    public LevelMeter()
    {
        // Nearest-neighbour scaling keeps segment edges and one-pixel gaps hard if the bitmap is
        // drawn at any size other than its own.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        SnapsToDevicePixels = true;
    }

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (LevelMeter)d;
        // Only a Peak change moves the held marker: a higher or equal peak takes over at once, a
        // lower one only once the current hold is older than PeakHold, so the marker stays at its
        // highest for 1.5 s before following the next reported peak.
        if (e.Property == PeakProperty)
        {
            double m = (double)e.NewValue;
            var now = DateTime.UtcNow;
            if (m >= self._held || now - self._heldAt > PeakHold)
            {
                self._held = m;
                self._heldAt = now;
            }
        }
        self.Paint();
    }

    private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((LevelMeter)d).Rebuild();

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Rebuild();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) => Rebuild();

    private void Rebuild()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Device pixels, not DIPs: at 150 % a 40×300 element becomes a 60×450 bitmap, so every
        // segment lands on whole physical pixels.
        _width = Math.Max(1, (int)Math.Round(ActualWidth * dpi.DpiScaleX));
        _height = Math.Max(1, (int)Math.Round(ActualHeight * dpi.DpiScaleY));
        // Sizes are still clamped to 1 above, but with no area there is no bitmap, and Paint and
        // OnRender then draw nothing.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            _bitmap = null;
            return;
        }

        bool vertical = Orientation == Orientation.Vertical;
        double axis = vertical ? dpi.DpiScaleY : dpi.DpiScaleX;
        // Measured along the meter's axis; at 150 % with SegmentSize 2 the gap is 2 px (1.5 rounds
        // to even), the segment 3 px, the step 5 px, and 450 px of height hold 90 segments.
        int gap = Math.Max(1, (int)Math.Round(axis));  // one transparent device pixel, whatever the DPI
        _segment = Math.Max(1, (int)Math.Round(Math.Max(2, SegmentSize) * axis));
        _step = _segment + gap;
        // Whole segments only: the remainder stays empty at the top of a vertical meter or the
        // right of a horizontal one, and one segment exists even when the step exceeds the length.
        _count = Math.Max(1, (vertical ? _height : _width) / _step);
        // The bitmap's DPI matches the display's, so its pixel size equals the element's size in
        // DIPs; Pbgra32 takes the premultiplied values Pack produces.
        _bitmap = new WriteableBitmap(_width, _height, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
            System.Windows.Media.PixelFormats.Pbgra32, null);
        _pixels = new uint[_width * _height];
        // Forced, because the new buffer is blank while _drawn may still hold the same indices as
        // before.
        Paint(force: true);
        InvalidateVisual();
    }

    /// <summary>Repaints only when a segment's state changed: the level is steady between beats,
    /// so most metering pulses cost nothing.</summary>
    private void Paint(bool force = false)
    {
        if (_bitmap == null) return;
        // Maps a 0–100 position to the last segment it reaches; 0.5 or below reaches none. With 90
        // segments, 50 gives ceil(45) − 1 = 44, so segments 0 to 44 count as reached.
        int Index(double position) => position <= 0.5 ? -1
            : (int)Math.Ceiling(Math.Clamp(position, 0, 100) / 100 * _count) - 1;
        var model = (Index(Value), Index(Math.Max(Value, Peak)), Index(_held));
        // Levels that move within one segment leave all three indices unchanged, so most pulses
        // stop here.
        if (!force && model == _drawn) return;
        _drawn = model;

        // Clearing to zero leaves the gaps and any unused remainder fully transparent, so
        // Background shows through.
        Array.Clear(_pixels);
        bool vertical = Orientation == Orientation.Vertical;
        for (int i = 0; i < _count; i++)
        {
            double upper = (i + 1) * 100.0 / _count;
            // Lit up to Value and at the held marker's single segment, half-lit trail up to the
            // higher of Value and Peak, dim beyond.
            int tone = i <= model.Item1 || i == model.Item3 ? 2 : i <= model.Item2 ? 1 : 0;
            // The band follows the segment's upper bound, not the level, so each segment keeps one
            // colour and only its shade changes.
            uint shade = (upper <= MeterScale.GreenTop ? Green : upper <= MeterScale.YellowTop ? Yellow : Red)[tone];
            int start = i * _step;
            if (vertical)
            {
                // Vertical meters fill upward from the bottom row; Max(0, …) cuts the one segment
                // that can be taller than a very short bitmap.
                int bottom = _height - start;
                for (int y = Math.Max(0, bottom - _segment); y < bottom; y++)
                    Array.Fill(_pixels, shade, y * _width, _width);
            }
            else
            {
                // Horizontal meters fill left to right, each segment a column band across every
                // row, clipped at the right edge.
                int right = Math.Min(_width, start + _segment);
                for (int y = 0; y < _height; y++)
                    Array.Fill(_pixels, shade, y * _width + start, right - start);
            }
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _pixels, _width * 4, 0);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Background != null)
            dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

        if (_bitmap != null)
            dc.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    /// <summary>Unlit, peak-trail and lit shades, premultiplied (B8G8R8A8) as handed over.</summary>
    private static uint[] Shades(byte r, byte g, byte b)
        => new[] { Pack(r, g, b, 0x2E), Pack(r, g, b, 0x8C), Pack(r, g, b) };

    /// <summary>
    /// Premultiplies each channel by alpha in integers: green 0x7C at trail alpha 0x8C gives 124 ×
    /// 140 / 255 = 68 (0x44); alpha sits in the high byte, then red, green, blue.
    /// </summary>
    private static uint Pack(byte r, byte g, byte b, byte a = 0xFF)
        => (uint)a << 24 | (uint)(r * a / 0xFF) << 16 | (uint)(g * a / 0xFF) << 8 | (uint)(b * a / 0xFF);
}

/// <summary>
/// The dB scale drawn beside a level meter.
/// </summary>
public sealed class MeterRuler : FrameworkElement
{
    public MeterRuler()
    {
    }

    /// <summary>Dependency property: Foreground.</summary>
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground),
        typeof(Brush),
        typeof(MeterRuler),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Gets or sets Foreground.</summary>
    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Asks for an 18-unit width and no height, so the height comes from the layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(18, 0);

    protected override void OnRender(DrawingContext dc)
    {
        double h = ActualHeight;
        if (h <= 0) return;
        var type = new Typeface("Segoe UI");
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;  // crispness on high-DPI displays
        foreach (int db in MeterScale.Marks)
        {
            // Same mapping as the meter, measured from the bottom: at h = 200 a mark at position
            // 75 sits at y = 50.
            double y = h - MeterScale.Position(db) / 100.0 * h;
            var text = new FormattedText(db.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, type, 8, Foreground, ppd);
            // Centres each label on its mark but keeps it inside the ruler so the end marks are
            // not cut off; labels are right-aligned.
            double top = Math.Max(0, Math.Min(y - text.Height / 2, h - text.Height));
            dc.DrawText(text, new Point(ActualWidth - text.Width, top));
        }
    }
}
