using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ZenvaTec.Controls;

/// <summary>A 16:9 world where a graphic is placed: rule-of-thirds and safe-area guides, magnets onto
/// the edges, safe areas and centre (hold <b>Alt</b> for a free stroke), corner drag with
/// <b>Shift</b> for free proportions, arrows to nudge by one unit (<b>Shift</b>: ten).
/// The program frame underneath is a still. Guides and the selection are drawn at a nominal size
/// and rescaled as the canvas itself scales, so they stay hairlines and the handles keep a steady
/// on-screen size whatever the surface's resolution.</summary>
public sealed class GraphicStage : Border
{
    /// <summary>
    /// Every placement, guide and snap line is in these units, so a box means the same on the stage
    /// whatever size the stage is shown at.
    /// </summary>
    private const double W = 1920, H = 1080;  // world units, scaled by the surface's Viewbox

    private readonly Viewbox _view;
    private readonly Canvas _world;
    private readonly Image _backdrop;
    private readonly TextBlock _noImage;
    private readonly Rectangle _frame;
    private readonly Rectangle[] _handles;
    private readonly System.Windows.Shapes.Line _snapX, _snapY;
    private readonly List<System.Windows.Shapes.Shape> _thinLines = [];  // hairlines whose weight rescales with the canvas
    private FrameworkElement? _graphic;
    private Rect _box = Rect.Empty;
    private const double MinSide = 16, MagnetPixels = 8;  // world units; magnets are screen distance, hence the pixel constant
    private static readonly double[] LinesX = [0, 96, 192, 960, 1728, 1824, 1920];  // edges, 5 %, 10 %, centre
    private static readonly double[] LinesY = [0, 54, 108, 540, 972, 1026, 1080];
    private int _drag = -2;  // -2 none, -1 move, 0..3 corner (TL TR BL BR)
    private Point _dragStart;
    private Rect _startBox;

    /// <summary>List graphics must keep their authored height (their lines follow one size), so
    /// resizing takes only the width and keeps the box's height.</summary>
    public bool WidthOnly { get; set; }

    /// <summary>Raised on every drag step and arrow nudge with the proposed box; the owner applies
    /// it and shows the graphic again.</summary>
    public event Action<StageEdit>? BoxEdited;
    public string BackdropName { get; private set; } = "";

    public GraphicStage()
    {
        _view = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform };
        Child = _view;
        _world = new Canvas { Width = W, Height = H, ClipToBounds = true };
        _view.Child = _world;
        Focusable = true;

        _backdrop = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        _world.Children.Add(_backdrop);
        _noImage = new TextBlock
        {
            Text = ZenvaTec.Strings.Loc.Text("graphics.nobackdrop"),
            Foreground = System.Windows.Media.Brushes.White, FontSize = 26, Opacity = 0.7,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_noImage, W / 2 - 320); Canvas.SetTop(_noImage, H / 2 - 14);
        _world.Children.Add(_noImage);

        AddGuides();
        _frame = new Rectangle { Stroke = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Blue"], StrokeDashArray = [6, 4] };
        _world.Children.Add(_frame);
        _handles = new Rectangle[4];
        for (int i = 0; i < 4; i++)
        {
            // The Tag carries the corner index, which OnDown reads back as the drag mode.
            _handles[i] = new Rectangle
            {
                Tag = i, Cursor = i < 2 ? Cursors.SizeNWSE : Cursors.SizeNESW,
                Stroke = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Blue"],
                Fill = System.Windows.Media.Brushes.White
            };
            if (i is 1 or 2) _handles[i].Cursor = Cursors.SizeNESW;
            _world.Children.Add(_handles[i]);
        }
        _snapX = new System.Windows.Shapes.Line(); _snapY = new System.Windows.Shapes.Line();
        foreach (var l in new[] { _snapX, _snapY })
        {
            l.Stroke = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Blue"]; l.IsHitTestVisible = false;
            // Snap lines sit at z 900, above the graphic's 500, so they stay visible over it.
            l.Visibility = Visibility.Collapsed; Panel.SetZIndex(l, 900); _world.Children.Add(l);
        }

        // Line weights depend on the on-screen scale, so they are recomputed whenever the stage is
        // resized.
        SizeChanged += (_, _) => Rescale();
        HookInput();
    }

    private void AddGuides()  // thirds, title-safe 5 %, action-safe 10 %
    {
        foreach (var x in new[] { W / 3, 2 * W / 3 })
            AddGuide(new System.Windows.Shapes.Line { X1 = x, X2 = x, Y1 = 0, Y2 = H }, 0.16, false);
        foreach (var y in new[] { H / 3, 2 * H / 3 })
            AddGuide(new System.Windows.Shapes.Line { X1 = 0, X2 = W, Y1 = y, Y2 = y }, 0.16, false);
        foreach (var (m, op) in new[] { (0.05, 0.40), (0.10, 0.25) })
        {
            // For 5 % this is a 1728 × 972 rectangle at (96, 54); for 10 % it is 1536 × 864 at
            // (192, 108). These match the LinesX and LinesY values.
            var r = new System.Windows.Shapes.Rectangle { Width = W * (1 - 2 * m), Height = H * (1 - 2 * m) };
            Canvas.SetLeft(r, W * m); Canvas.SetTop(r, H * m);
            AddGuide(r, op, true);
        }
    }

    /// <summary>World units a screen pixel spans (the stage is letterboxed, so never by width alone).</summary>
    private double UnitsPerPixel => 1.0 / Math.Max(0.05,
        Math.Min(_view.ActualWidth / W, _view.ActualHeight / H));

    private void AddGuide(System.Windows.Shapes.Shape shape, double opacity, bool dashed)
    {
        shape.Stroke = System.Windows.Media.Brushes.White; shape.Opacity = opacity;
        shape.IsHitTestVisible = false;
        if (dashed) shape.StrokeDashArray = [6, 4];
        // Registered here so that Rescale keeps the line one screen pixel thick.
        _thinLines.Add(shape);
        _world.Children.Add(shape);
    }

    /// <summary>Line weights and handle sizes are set in world units per screen pixel, so they stay
    /// constant on screen however the canvas is scaled.</summary>
    private void Rescale()
    {
        // With the view shown at 960 × 540 the scale is 0.5, so one pixel is 2 units. The 0.05
        // floor in UnitsPerPixel caps this at 20 while the view has no size yet.
        double unit = UnitsPerPixel;
        foreach (var l in _thinLines) l.StrokeThickness = unit;
        _frame.StrokeThickness = 2 * unit;
        // The handles are 11 screen pixels square.
        foreach (var h in _handles) { h.Width = h.Height = 11 * unit; h.StrokeThickness = unit; }
        PlaceSelection();
    }

    /// <summary>Puts the graphic on the stage at its box and selects it; null clears the stage.</summary>
    public void Show(FrameworkElement? graphic, Rect box)
    {
        // The same element is only moved. Removing and re-adding happens only when a different
        // graphic arrives.
        if (!ReferenceEquals(graphic, _graphic))
        {
            if (_graphic != null) _world.Children.Remove(_graphic);
            _graphic = graphic;
            if (graphic != null)
            {
                Panel.SetZIndex(graphic, 500);
                _world.Children.Add(graphic);
            }
        }
        // An empty box hides the selection and turns off dragging and nudging.
        _box = graphic == null ? Rect.Empty : box;
        if (graphic != null)
        {
            Canvas.SetLeft(graphic, box.X);
            Canvas.SetTop(graphic, box.Y);
        }
        PlaceSelection();
    }

    /// <summary>The dashed frame and the corner handles follow the box; both hide when nothing is selected.</summary>
    private void PlaceSelection()
    {
        bool shown = !_box.IsEmpty;
        _frame.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        foreach (var h in _handles) h.Visibility = _frame.Visibility;
        if (!shown) return;
        // at least one unit, so a degenerate box still draws
        _frame.Width = Math.Max(1, _box.Width); _frame.Height = Math.Max(1, _box.Height);
        Canvas.SetLeft(_frame, _box.X); Canvas.SetTop(_frame, _box.Y);
        double s = _handles[0].Width / 2;  // the handle's centre, whatever the zoom
        for (int i = 0; i < 4; i++)
        {
            // Even indices are left corners and indices below 2 are top corners, giving the TL TR
            // BL BR order.
            Canvas.SetLeft(_handles[i], (i % 2 == 0 ? _box.Left : _box.Right) - s);
            Canvas.SetTop(_handles[i], (i < 2 ? _box.Top : _box.Bottom) - s);
        }
    }

    /// <summary>The preview picture, or the program's when the preview has none: the graphic is
    /// placed over what is about to go out. The picture is copied out of the pipeline as a frozen
    /// still, so authoring neither disturbs it nor slows it down.</summary>
    public void TakeSnapshot(ZenvaTec.Engine.IFrameSource? preview, ZenvaTec.Engine.IFrameSource? program)
    {
        // Cleared first, so the name stays empty if neither source gives a picture.
        BackdropName = string.Empty;
        _backdrop.Source = Grab(preview, "previo") ?? Grab(program, "programa");
        _noImage.Visibility = _backdrop.Source == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private BitmapSource? Grab(ZenvaTec.Engine.IFrameSource? source, string name)
    {
        if (source == null) return null;
        try
        {
            using var buffer = new ZenvaTec.Engine.FrameBuffer(source.Format);
            // A black frame counts as no picture, so a dark preview falls back to the program.
            if (!source.TryCopyFrame(buffer) || IsBlack(buffer)) return null;
            var frozen = new WriteableBitmap(buffer.Width, buffer.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null);
            frozen.WritePixels(new Int32Rect(0, 0, buffer.Width, buffer.Height), buffer.Data, buffer.Bytes, buffer.Stride);
            // Freezing makes the bitmap read-only and independent of the buffer, which is disposed
            // when this block exits.
            frozen.Freeze();
            BackdropName = name;
            return frozen;
        }
        catch { return null; }
    }

    /// <summary>Samples 64 pixels spread through the frame; one brighter than near-black means the
    /// source sends a picture.</summary>
    private static bool IsBlack(ZenvaTec.Engine.FrameBuffer frame)
    {
        var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(frame.AsSpan());
        int n = frame.Width * frame.Height;
        for (int i = 0; i < 64; i++)
            if ((pixels[(int)((long)n * i / 64) + frame.Width / 2] & 0xF0F0F0u) != 0) return false;
        return true;
    }

    private void HookInput()
    {
        _world.MouseLeftButtonDown += OnDown;
        _world.MouseMove += OnMove;
        _world.MouseLeftButtonUp += (_, _) => EndDrag();
        _world.LostMouseCapture += (_, _) => EndDrag();
        KeyDown += OnKey;
    }

    /// <summary>Capture ended by something else — a neighbouring combo box opening, a blocking
    /// dialog — must end the gesture there, or the next press on the stage inherits a dead drag
    /// and the operator's first click does nothing.</summary>
    private void EndDrag()
    {
        if (_drag == -2) return;
        // Cleared before the release, because ReleaseMouseCapture raises LostMouseCapture and
        // re-enters here. The guard above then returns.
        _drag = -2;
        if (_world.IsMouseCaptured) _world.ReleaseMouseCapture();
        _snapX.Visibility = _snapY.Visibility = Visibility.Collapsed;
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken so the arrow keys reach OnKey.
        Focus();
        if (_box.IsEmpty) return;
        _drag = e.OriginalSource is Rectangle r && r.Tag is int c ? c
              : e.OriginalSource == _frame ? -1 : -2;
        if (_drag == -2) return;
        // Every move is computed from the press position and the starting box, so clamping and
        // snapping never accumulate.
        _dragStart = e.GetPosition(_world);
        _startBox = _box;
        // Capture keeps moves arriving while the pointer is outside the stage.
        _world.CaptureMouse();
        e.Handled = true;  // the framing surface must not also open its box
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_drag == -2 || e.LeftButton != MouseButtonState.Pressed) return;  // no gesture, or the button is already up
        var pos = e.GetPosition(_world);
        var d = pos - _dragStart;
        bool magnets = (Keyboard.Modifiers & ModifierKeys.Alt) == 0;
        bool free = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        _snapX.Visibility = _snapY.Visibility = Visibility.Collapsed;
        if (_drag == -1)
        {
            var moved = Inside(new Rect(_startBox.X + d.X, _startBox.Y + d.Y, _startBox.Width, _startBox.Height));
            if (magnets) moved = SnapMove(moved);
            BoxEdited?.Invoke(new StageEdit(moved, false, false));
        }
        else
            BoxEdited?.Invoke(new StageEdit(Resize(_drag, d, free, magnets), true, free || WidthOnly));
    }

    private Rect Resize(int corner, Vector d, bool free, bool magnets)
    {
        bool left = corner % 2 == 0, top = corner < 2;
        // The anchor is the opposite corner, and it stays fixed.
        var anchor = new Point(left ? _startBox.Right : _startBox.Left, top ? _startBox.Bottom : _startBox.Top);
        var free_pt = new Point((left ? _startBox.Left : _startBox.Right) + d.X, (top ? _startBox.Top : _startBox.Bottom) + d.Y);
        free_pt = new Point(Math.Clamp(free_pt.X, 0, W), Math.Clamp(free_pt.Y, 0, H));
        // Only X snaps here. In proportional mode the height comes from the width, so Y snaps only
        // in free mode.
        if (magnets) free_pt.X = Snap(free_pt.X, LinesX, _snapX, true);
        // This is the room between the anchor and the world edge the handle moves toward. With the
        // anchor at x 1500, a left handle has 1500 and a right handle has 420.
        double limX = left ? anchor.X : W - anchor.X, limY = top ? anchor.Y : H - anchor.Y;
        // Abs means dragging past the anchor does not flip the box. The Max keeps the upper bound
        // no lower than MinSide, so Clamp never gets min > max.
        double w = Math.Clamp(Math.Abs(anchor.X - free_pt.X), MinSide, Math.Max(MinSide, limX));
        double h;
        if (WidthOnly) h = _startBox.Height;  // only the width is asked; the height stays
        else if (free)
        {
            if (magnets) free_pt.Y = Snap(free_pt.Y, LinesY, _snapY, false);
            h = Math.Clamp(Math.Abs(anchor.Y - free_pt.Y), MinSide, Math.Max(MinSide, limY));
        }
        else
        {
            // The Max guards against dividing by a zero-height box.
            double aspect = _startBox.Width / Math.Max(1, _startBox.Height);
            // The larger of the two drag extents wins. For a 400 × 225 box with extents 300 and
            // 200, the width becomes 200 × 1.78 ≈ 356 and the height 200.
            w = Math.Max(w, Math.Abs(anchor.Y - free_pt.Y) * aspect);
            // limY × aspect is the width at which the height would reach the world edge.
            w = Math.Clamp(w, MinSide, Math.Max(MinSide, Math.Min(limX, limY * aspect)));
            h = w / aspect;
        }
        return new Rect(left ? anchor.X - w : anchor.X, WidthOnly ? _startBox.Y : (top ? anchor.Y - h : anchor.Y), w, h);
    }

    /// <summary>
    /// A box wider or taller than the world is pinned at 0 rather than letting Clamp get min &gt;
    /// max.
    /// </summary>
    private static Rect Inside(Rect r) => new(
        Math.Clamp(r.X, 0, Math.Max(0, W - r.Width)), Math.Clamp(r.Y, 0, Math.Max(0, H - r.Height)), r.Width, r.Height);

    private Rect SnapMove(Rect r)
    {
        // Left, centre and right all compete. Only the single closest line per axis moves the box.
        double dx = Nearest(new[] { r.Left, r.Left + r.Width / 2, r.Right }, LinesX, out double gx);
        double dy = Nearest(new[] { r.Top, r.Top + r.Height / 2, r.Bottom }, LinesY, out double gy);
        if (!double.IsNaN(dx)) { r.X += dx; ShowSnap(_snapX, gx, true); }
        if (!double.IsNaN(dy)) { r.Y += dy; ShowSnap(_snapY, gy, false); }
        return r;
    }

    private double Snap(double value, double[] lines, System.Windows.Shapes.Line guide, bool vertical)
    {
        double target = Nearest(new[] { value }, lines, out double line);
        if (double.IsNaN(target)) return value;
        ShowSnap(guide, line, vertical);
        return line;
    }

    /// <summary>The closest distance within MagnetPixels screen pixels, however far the canvas is zoomed.</summary>
    private double Nearest(double[] edges, double[] lines, out double line)
    {
        // At a scale of 0.5, the 8 pixels are 16 units. Reach shrinks to each closer hit, and ties
        // keep the first line found.
        double reach = MagnetPixels * UnitsPerPixel;
        double best = double.NaN; line = 0;
        foreach (double e in edges) foreach (double l in lines)
        {
            if (Math.Abs(l - e) < reach) { reach = Math.Abs(l - e); best = l - e; line = l; }
        }
        return best;
    }

    private static void ShowSnap(System.Windows.Shapes.Line guide, double at, bool vertical)
    {
        if (vertical) (guide.X1, guide.X2) = (at, at); else (guide.Y1, guide.Y2) = (at, at);
        guide.Visibility = Visibility.Visible;
    }

    /// <summary>Arrows nudge one unit; with Shift, ten.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (_box.IsEmpty) return;
        double n = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        var (ox, oy) = e.Key switch { Key.Left => (-n, 0.0), Key.Right => (n, 0.0), Key.Up => (0.0, -n), Key.Down => (0.0, n), _ => (0.0, 0.0) };
        // Other keys are left unhandled, so they reach the rest of the window.
        if (ox == 0 && oy == 0) return;
        e.Handled = true;
        // A nudge is clamped into the world but never snapped.
        BoxEdited?.Invoke(new StageEdit(Inside(new Rect(_box.X + ox, _box.Y + oy, _box.Width, _box.Height)), false, false));
    }
}
