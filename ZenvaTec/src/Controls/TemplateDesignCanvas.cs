using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using Colors = System.Windows.Media.Colors;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace ZenvaTec.Controls;

/// <summary>
/// The title template being edited live: the 1920×1080 screen with the same renderer
/// that draws it on air, so what is here is what goes out. Every element is an object on that
/// plane, picked, dragged, resized from eight handles; the side panel works on it through
/// <see cref="Selection"/> and <see cref="TemplateElement"/>.
/// </summary>
public sealed class TemplateDesignCanvas : Border
{
    /// <summary>
    /// The design plane is fixed in these units. Every position, size and snap line is measured in
    /// them, independent of zoom.
    /// </summary>
    private const double W = 1920, H = 1080;
    /// <summary>
    /// This is the smallest width or height a resize can leave, in design units.
    /// </summary>
    private const double MinSide = 4;

    // The parts of the scene that never change: the screen sized to fit, the element layer
    // rebuilt out of the template, and the handles drawn over whatever is selected.
    private readonly ScrollViewer _scroll;
    private readonly Border _host;
    private readonly ScaleTransform _scale;
    private readonly Canvas _world, _pieces, _overlay;
    private readonly List<Shape> _thinLines = [];
    private readonly List<Rectangle> _frames = [];   // one per selected element
    private readonly Rectangle[] _handles = new Rectangle[8];
    private readonly Rectangle _marquee = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Dictionary<TemplateElement, FrameworkElement> _visuals = [];
    private readonly Dictionary<TemplateElement, Rect> _startRects = [];

    private TitleTemplate _t = new();
    private BrandTheme _theme = new();
    /// <summary>
    /// Zero or a negative value means fit to the pane.
    /// </summary>
    private double _zoom;   // 0 = fit to the pane

    public List<TemplateElement> Selection { get; } = [];
    public HashSet<TemplateElement> Hidden { get; } = [];
    public HashSet<TemplateElement> Locked { get; } = [];

    /// <summary>The selection changed — the panels read it again before the next edit.</summary>
    public event Action? SelectionChanged;
    /// <summary><c>true</c> while a drag is still moving things — skip the undo snapshot.</summary>
    public event Action<bool>? Edited;

    public TemplateDesignCanvas()
    {
        _scroll = new ScrollViewer { Focusable = false };
        _host = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _scale = new ScaleTransform(1, 1);
        _world = new Canvas { Width = W, Height = H, ClipToBounds = true };   // what is dragged off the screen does not spill onto the bench
        _pieces = new Canvas { Width = W, Height = H, IsHitTestVisible = false };
        _overlay = new Canvas { Width = W, Height = H };

        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        _world.Background = Checker();
        AddGuides();
        _world.Children.Add(_pieces);
        _world.Children.Add(_overlay);
        _host.LayoutTransform = _scale;
        _host.Child = _world;
        _scroll.Content = _host;
        Child = _scroll;
        SetResourceReference(BackgroundProperty, "SurfaceSunken");

        _scroll.SizeChanged += (_, _) => Rescale();
        HookInput();
        AddSnapGuides();
    }

    /// <summary>The lines shown while a drag docks to something, one per axis.</summary>
    private readonly Line _snapX = new() { Y1 = 0, Y2 = H, Visibility = Visibility.Collapsed, IsHitTestVisible = false },
                          _snapY = new() { X1 = 0, X2 = W, Visibility = Visibility.Collapsed, IsHitTestVisible = false };

    private void AddSnapGuides()
    {
        foreach (var guide in new[] { _snapX, _snapY })
        {
            guide.SetResourceReference(Shape.StrokeProperty, "SelectionBrush");
            Panel.SetZIndex(guide, 25);
            _thinLines.Add(guide);   // thinned along with the others when zoomed
            _overlay.Children.Add(guide);
        }
    }

    private void HideSnaps() => _snapX.Visibility = _snapY.Visibility = Visibility.Collapsed;

    // The screen's own edges, safe-area insets and centre, per axis.
    private static readonly double[] ScreenX = [0, 96, 192, 960, 1728, 1824, 1920];
    private static readonly double[] ScreenY = [0, 54, 108, 540, 972, 1026, 1080];

    /// <summary>
    /// The lines a moving box can dock to — the edges and centre of every element not being
    /// dragged, and the screen's own marks. <paramref name="vertical"/> picks the x marks
    /// (vertical lines to magnet a drag in).
    /// </summary>
    private List<double> Lines(bool vertical)
    {
        var list = new List<double>(vertical ? ScreenX : ScreenY);
        foreach (var e in _t.Elements)
        {
            // Elements in _startRects are the ones being dragged or resized, so they are left out
            // and never dock to their own edges.
            if (Hidden.Contains(e) || _startRects.ContainsKey(e)) continue;   // not what you are dropping
            var r = Box(e);
            if (vertical) list.AddRange([r.Left, r.Left + r.Width / 2, r.Right]);
            else list.AddRange([r.Top, r.Top + r.Height / 2, r.Bottom]);
        }
        return list;
    }

    /// <summary>
    /// Docks a moving selection to the lines, per axis — whichever of its edges and centre is
    /// nearest a line within reach moves onto it, and that line is shown.
    /// </summary>
    private const double MagnetPixels = 8;

    private Rect SnapMove(Rect r)
    {
        var dx = Nearest([r.Left, r.Left + r.Width / 2, r.Right], Lines(vertical: true), out var x);
        var dy = Nearest([r.Top, r.Top + r.Height / 2, r.Bottom], Lines(vertical: false), out var y);
        if (!double.IsNaN(dx)) { r.X += dx; ShowSnap(_snapX, x, vertical: true); }
        if (!double.IsNaN(dy)) { r.Y += dy; ShowSnap(_snapY, y, vertical: false); }
        return r;
    }

    /// <summary>Holds one edge of a resize against the nearest line.</summary>
    private double Snap(double value, bool vertical, bool magnets)
    {
        if (!magnets) return value;
        var d = Nearest([value], Lines(vertical), out var line);
        if (double.IsNaN(d)) return value;
        ShowSnap(vertical ? _snapX : _snapY, line, vertical);
        return line;
    }

    /// <summary>
    /// The offset from the nearest of these edges to the nearest line within the magnet's
    /// reach, or NaN if none is; <paramref name="line"/> is that line.
    /// </summary>
    private double Nearest(double[] edges, List<double> lines, out double line)
    {
        // The reach is 8 screen pixels converted to design units. At a scale of 0.5 that is 16
        // units, and at scale 2 it is 4 units.
        var radius = MagnetPixels * UnitsPerPixel;
        var best = double.NaN;
        var mark = 0d;
        foreach (var e in edges)
            foreach (var l in lines)
                if (Math.Abs(l - e) < radius) { radius = Math.Abs(l - e); best = l - e; mark = l; }
        line = mark;
        return best;
    }

    private static void ShowSnap(Line guide, double at, bool vertical)
    {
        if (vertical) guide.X1 = guide.X2 = at; else guide.Y1 = guide.Y2 = at;
        guide.Visibility = Visibility.Visible;
    }

    // ── the screen ────────────────────────────────────────────────────────────

    /// <summary>0 fits the editor pane; anything else is a fixed magnification.</summary>
    public double Zoom
    {
        get => _zoom;
        set { _zoom = value; Rescale(); }
    }

    public double Scale => _scale.ScaleX;

    /// <summary>
    /// How much a pixel is worth in design units (1 at a whole zoom, more when zoomed out) —
    /// what the handles, lines and selection frame are sized from so that they stay the same
    /// size to the eye.
    /// </summary>
    private double UnitsPerPixel => 1 / Math.Max(0.05, Scale);

    private void Rescale()
    {
        var fit = _zoom <= 0;
        _scroll.HorizontalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        _scroll.VerticalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        // Fit leaves 16 pixels of slack. A 1000×600 pane gives min(984 / 1920, 584 / 1080) =
        // min(0.5125, 0.5407) = 0.5125.
        var s = fit ? Math.Min((_scroll.ActualWidth - 16) / W, (_scroll.ActualHeight - 16) / H) : _zoom;
        // Before layout ActualWidth is 0, so s comes out negative and the 0.05 floor takes over. A
        // non-finite s, such as from a NaN zoom, falls back to 0.3.
        s = Math.Max(0.05, double.IsFinite(s) ? s : 0.3);
        _scale.ScaleX = _scale.ScaleY = s;
        // The marks stay 1 px wide at any zoom, instead of holding their design-unit width.
        var sharp = UnitsPerPixel;
        foreach (var line in _thinLines) line.StrokeThickness = sharp;
        PlaceOverlay();
    }

    private static Brush Checker()
    {
        // A transparency cloth: one cheap 80-unit drawing tiled over the whole screen.
        var dark = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C));
        var light = new SolidColorBrush(Color.FromRgb(0x48, 0x48, 0x48));
        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing(dark, null, new RectangleGeometry(new(0, 0, 80, 80))));
        tile.Children.Add(new GeometryDrawing(light, null, new RectangleGeometry(new(0, 0, 40, 40))));
        tile.Children.Add(new GeometryDrawing(light, null, new RectangleGeometry(new(40, 40, 40, 40))));
        // The tile is sized in absolute design units, so the checker scales with the screen rather
        // than with the element.
        var brush = new DrawingBrush(tile) { TileMode = TileMode.Tile, Viewport = new(0, 0, 80, 80), ViewportUnits = BrushMappingMode.Absolute };
        // The brush is frozen because it never changes after this point.
        brush.Freeze();
        return brush;
    }

    private void AddGuides()
    {
        // The air's safe areas and thirds. Quiet marks,
        // drawn once, not part of the template.
        foreach (var x in new[] { 640.0, 1280 })
            AddGuide(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = H }, 0.16, false);
        foreach (var y in new[] { 360.0, 720 })
            AddGuide(new Line { X1 = 0, X2 = W, Y1 = y, Y2 = y }, 0.16, false);
        foreach (var (margin, op) in new[] { (0.05, 0.45), (0.10, 0.28) })
        {
            // At a 0.05 margin the area is 1728×972 placed at (96, 54).
            var area = new Rectangle { Width = W * (1 - 2 * margin), Height = H * (1 - 2 * margin) };
            Canvas.SetLeft(area, W * margin);
            Canvas.SetTop(area, H * margin);
            AddGuide(area, op, true);
        }
    }

    private void AddGuide(Shape shape, double opacity, bool dashed)
    {
        shape.Stroke = Brushes.White;
        shape.Opacity = opacity;
        shape.IsHitTestVisible = false;
        if (dashed) shape.StrokeDashArray = [6, 4];
        Panel.SetZIndex(shape, 1);
        _thinLines.Add(shape);
        _overlay.Children.Add(shape);
    }

    // ── what is drawn inside it ───────────────────────────────────────────────

    /// <summary>Rebuilds the screen from a template — on opening one, or after the model changed under it.</summary>
    public void Load(TitleTemplate t, BrandTheme theme)
    {
        _t = t; _theme = theme;
        _pieces.Children.Clear();
        _visuals.Clear();
        // Selection, Hidden and Locked are pruned to the template's elements so that no frame or
        // lookup points at a removed element.
        Selection.RemoveAll(e => !t.Elements.Contains(e));   // delete may have taken them off
        Hidden.RemoveWhere(e => !t.Elements.Contains(e));
        Locked.RemoveWhere(e => !t.Elements.Contains(e));
        foreach (var e in t.Elements) Refresh(e);
        BuildOverlay();
    }

    /// <summary>Rebuilds one element's visual after a property that changes its content changed.</summary>
    public void Refresh(TemplateElement e)
    {
        // The old visual is removed from both the map and the layer before rebuilding, so an
        // element never has two visuals.
        if (_visuals.Remove(e, out var old)) _pieces.Children.Remove(old);
        // An element with nothing to draw — no visual at all, or an image with no source —
        // gets a placeholder so it can still be picked up here.
        var visual = TemplateRenderer.BuildElement(e, _t, null, _theme, null);
        if (visual is null or Image { Source: null })
            visual = Placeholder(e);   // blank for now, shown as itself
        // Visuals never take the mouse. Picking goes through TopAt against Box, so hit testing
        // follows the model and not the drawn content.
        visual!.IsHitTestVisible = false;
        _visuals[e] = visual;
        _pieces.Children.Add(visual);
        Place(e);
    }

    /// <summary>The handful of properties that move, size, orient and dim an element, with its stacking.</summary>
    public void Place(TemplateElement e)
    {
        if (!_visuals.TryGetValue(e, out var v)) return;
        v.Width = Math.Max(1, e.W);
        // A visual is never smaller than 1 unit, even when the model holds 0 or less.
        v.Height = Math.Max(1, e.H);
        v.Opacity = Math.Clamp(e.Opacity, 0, 1);
        v.Visibility = Hidden.Contains(e) ? Visibility.Collapsed : Visibility.Visible;
        Canvas.SetLeft(v, e.X);
        Canvas.SetTop(v, e.Y);
        Panel.SetZIndex(v, e.Z);
        // The skew is around the element's centre. It is negated relative to the model value, and
        // PlayEntry uses the same form.
        v.RenderTransform = e.Skew != 0 ? new SkewTransform(-e.Skew, 0, e.W / 2, e.H / 2) : Transform.Identity;
    }

    /// <summary>
    /// What to draw where an element has no content of its own on the bench — a logo field
    /// that is empty here, an image nothing has loaded. On air it is nothing at all; here it
    /// is a dashed box, so the operator can still pick it up and move it.
    /// </summary>
    private static FrameworkElement Placeholder(TemplateElement e)
    {
        var label = e.ImagePath == "@logo" ? "Logo de la emisora"
                  : !string.IsNullOrEmpty(e.ImageField) ? "{" + e.ImageField + "}"
                  : "Imagen";
        return new Grid
        {
            Children =
            {
                new Rectangle { Stroke = Brushes.White, StrokeThickness = 3, StrokeDashArray = [4, 3], Opacity = 0.6 },
                new Viewbox { Child = new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 28, Opacity = 0.8,
                              HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                              StretchDirection = StretchDirection.DownOnly, Margin = new(8) },
            },
        };
    }

    // ── selection and moving things around ────────────────────────────────────

    /// <summary>
    /// Selects these elements — fires <see cref="SelectionChanged"/> when the selection
    /// actually changed, so the panel is asked once per change and not once per pixel.
    /// </summary>
    public void Select(IEnumerable<TemplateElement> elements)
    {
        // Elements not in the template are dropped. The comparison is order-sensitive, so the same
        // elements in another order still count as a change.
        var list = elements.Where(_t.Elements.Contains).Distinct().ToList();
        if (list.SequenceEqual(Selection)) return;
        Selection.Clear();
        Selection.AddRange(list);
        BuildOverlay();
        SelectionChanged?.Invoke();
    }

    /// <summary>The box around a set of elements — what alignment snaps to and scales from.</summary>
    public static Rect Bounds(IEnumerable<TemplateElement> elements)
    {
        var b = Rect.Empty;
        // Zero or negative sizes count as 1 unit here, but Box uses 0. The same element can
        // therefore measure differently in the two places.
        foreach (var e in elements) b.Union(new Rect(e.X, e.Y, Math.Max(1, e.W), Math.Max(1, e.H)));
        return b;
    }

    /// <summary>Moves the selection by whole design units — the arrow keys, done by the side panel.</summary>
    public void Nudge(double dx, double dy)
    {
        var moving = Selection.Where(e => !Locked.Contains(e)).ToList();
        if (moving.Count == 0) return;
        // Every element is rounded on its own, so a fractional position lands on a whole unit
        // after the first nudge.
        foreach (var e in moving) { e.X = Math.Round(e.X + dx); e.Y = Math.Round(e.Y + dy); Place(e); }
        PlaceOverlay();
        // Each call is reported as a finished edit, so every arrow press is its own undo step.
        Edited?.Invoke(false);   // one arrow is one undo step
    }

    /// <summary>The selection's frames and handles, after the side panel changed geometry behind the canvas's back.</summary>
    public void RefreshSelection() => PlaceOverlay();

    /// <summary>
    /// Gives the canvas the keyboard — asked for when an element of it changes what selection
    /// means, so the arrow-key nudge addresses the elements and not the side panel's tab stops.
    /// </summary>
    public void FocusCanvas() => Focus();

    private void HookInput()
    {
        Cursor[] cursors = [Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
                            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE];
        for (var i = 0; i < _handles.Length; i++)
        {
            var h = new Rectangle { Tag = i, Cursor = cursors[i], Stroke = Brushes.White, Visibility = Visibility.Collapsed };
            h.SetResourceReference(Shape.FillProperty, "SelectionBrush");
            Panel.SetZIndex(h, 30);
            _handles[i] = h;
            _overlay.Children.Add(h);
        }
        _marquee.SetResourceReference(Shape.StrokeProperty, "SelectionBrush");
        _marquee.StrokeDashArray = [4, 3];
        Panel.SetZIndex(_marquee, 31);
        _overlay.Children.Add(_marquee);

        _world.MouseLeftButtonDown += OnDown;
        _world.MouseMove += OnMove;
        _world.MouseLeftButtonUp += (_, _) => EndDrag();
        _world.LostMouseCapture += (_, _) => EndDrag();
    }

    /// <summary>
    /// The frames and handles drawn over the screen — a frame per selected element, so several
    /// can be aligned at once. Their geometry is in design units and recomputed whenever the
    /// selection, the zoom or a drag changes it; the handles show only for a single selected
    /// element.
    /// </summary>
    private void BuildOverlay()
    {
        foreach (var f in _frames) _overlay.Children.Remove(f);
        _frames.Clear();
        foreach (var _ in Selection)
        {
            var frame = new Rectangle { IsHitTestVisible = false, Fill = Brushes.Transparent };
            frame.SetResourceReference(Shape.StrokeProperty, "SelectionBrush");
            Panel.SetZIndex(frame, 20);
            _frames.Add(frame);
            _overlay.Children.Add(frame);
        }
        PlaceOverlay();
    }

    private void PlaceOverlay()
    {
        var sharp = UnitsPerPixel;
        // Both counts bound the loop, so a Selection changed from outside without BuildOverlay
        // cannot index past _frames.
        for (var i = 0; i < _frames.Count && i < Selection.Count; i++)
        {
            var e = Selection[i];
            var frame = _frames[i];
            // The frame is 2 screen pixels wide, and dashed when the element is locked.
            frame.StrokeThickness = 2 * sharp;
            frame.StrokeDashArray = Locked.Contains(e) ? [3, 2] : null;
            frame.Width = Math.Max(1, e.W);
            frame.Height = Math.Max(1, e.H);
            Canvas.SetLeft(frame, e.X);
            Canvas.SetTop(frame, e.Y);
        }
        _marquee.StrokeThickness = sharp;
        // The handles show only for a single selection — and never a locked one, which
        // cannot be grabbed, nor one that is not on the screen.
        var show = Selection.Count == 1 && !Locked.Contains(Selection[0]) && !Hidden.Contains(Selection[0]);
        var b = show ? Box(Selection[0]) : Rect.Empty;
        // Ten screen pixels, for example 20 design units at a scale of 0.5.
        var size = 10 * sharp;   // handle size in design units — constant on screen
        var half = size / 2;
        for (var i = 0; i < _handles.Length; i++)
        {
            var h = _handles[i];
            h.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) continue;
            h.Width = h.Height = size;
            h.StrokeThickness = sharp;
            var p = HandlePoint(b, i);
            Canvas.SetLeft(h, p.X - half);
            Canvas.SetTop(h, p.Y - half);
        }
    }

    private static Point HandlePoint(Rect r, int i) => i switch
    {
        0 => r.TopLeft,
        1 => new Point(r.Left + r.Width / 2, r.Top),
        2 => r.TopRight,
        3 => new Point(r.Right, r.Top + r.Height / 2),
        4 => r.BottomRight,
        5 => new Point(r.Left + r.Width / 2, r.Bottom),
        6 => r.BottomLeft,
        _ => new Point(r.Left, r.Top + r.Height / 2),
    };

    // ── hit testing and the drag ──────────────────────────────────────────────

    /// <summary>What a screen point is over — among the visible, unlocked ones; the topmost layer wins.</summary>
    private TemplateElement? TopAt(Point p) => _t.Elements
        .Select((e, i) => (e, i))
        .Where(x => !Hidden.Contains(x.e) && !Locked.Contains(x.e) && Box(x.e).Contains(p))
        .OrderByDescending(x => x.e.Z).ThenByDescending(x => x.i)
        .Select(x => x.e)
        .FirstOrDefault();

    private enum DragMode { None, Move, Resize, Marquee }

    private DragMode _drag;
    private int _handle;
    private Point _start;
    private bool _moved;
    private bool _playing;
    private DispatcherTimer? _playEnd;
    public bool IsPlaying => _playing;

    /// <summary>
    /// Plays what the air does when the title comes up — each element in at its delay,
    /// with the template's entry animation — then settles back on its own.
    /// </summary>
    public void PlayEntry()
    {
        // Any earlier run is stopped first, so only one timer and one set of animations are ever
        // live.
        StopPlay();
        _playing = true;
        // The whole overlay is hidden while playing, including guides, frames and handles.
        _overlay.Visibility = Visibility.Collapsed;
        // Animation length is held between 0 and 10 s. Delays are only floored at 0, so end can be
        // well past len.
        var len = Math.Clamp(_t.AnimationMs, 0, 10000);
        var end = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        foreach (var (el, v) in _visuals)
        {
            if (Hidden.Contains(el)) continue;
            var delay = Math.Max(0, el.DelayMs);
            end = Math.Max(end, delay + len);
            var begin = TimeSpan.FromMilliseconds(delay);
            // A zero length would make an empty duration, so the animation lasts at least 1 ms.
            var dur = new Duration(TimeSpan.FromMilliseconds(Math.Max(1, len)));
            var to = Math.Clamp(el.Opacity, 0, 1);   // where the element settles
            // A fresh RenderTransform per element, and no opacity mask left over from before.
            var slide = new TranslateTransform();
            var tf = new TransformGroup();
            if (el.Skew != 0)
                tf.Children.Add(new SkewTransform(-el.Skew, 0, el.W / 2, el.H / 2));
            tf.Children.Add(slide);
            v.RenderTransform = tf;
            v.OpacityMask = null;
            switch (_t.AnimationIn)
            {
                // None keeps the element invisible until its delay, then jumps to its target
                // opacity. With the default fill that value is held to the end.
                case "None":
                    v.Opacity = 0;
                    v.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(to, to, new Duration(TimeSpan.FromMilliseconds(1))) { BeginTime = begin });
                    break;
                case "SlideUp":
                    Fade(v, to, begin, dur);
                    slide.Y = 80;
                    slide.BeginAnimation(TranslateTransform.YProperty,
                        new DoubleAnimation(80, 0, dur) { BeginTime = begin, EasingFunction = ease });
                    break;
                case "SlideLeft":
                    Fade(v, to, begin, dur);
                    slide.X = 160;
                    slide.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(160, 0, dur) { BeginTime = begin, EasingFunction = ease });
                    break;
                case "Wipe":
                    Wipe(v, begin, dur);
                    break;
                default:
                    Fade(v, to, begin, dur);
                    break;
            }
        }
        // The timer fires 600 ms after the last element finishes, and StopPlay then rebuilds from
        // the model.
        _playEnd = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(end + 600) };
        _playEnd.Tick += (_, _) => StopPlay();
        _playEnd.Start();
    }

    private static void Fade(UIElement el, double to, TimeSpan begin, Duration length)
    {
        el.Opacity = 0;
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, to, length) { BeginTime = begin });
    }

    private static void Wipe(UIElement el, TimeSpan begin, Duration length)
    {
        var solid = new GradientStop(Colors.Black, 0);
        var clear = new GradientStop(Colors.Transparent, 0);
        el.OpacityMask = new LinearGradientBrush(
            [solid, clear], new Point(0, 0.5), new Point(1, 0.5));
        // Both stops move together from 0 to 1, which gives a hard edge sweeping left to right.
        // Everything left of the edge is opaque.
        solid.BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation(0, 1, length) { BeginTime = begin });
        clear.BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation(0, 1, length) { BeginTime = begin });
    }

    /// <summary>Ends a preview run and rebuilds the screen from the model — the timer does this on its own.</summary>
    public void StopPlay()
    {
        _playEnd?.Stop();
        _playEnd = null;
        // The timer is cleared even when nothing is playing, so a stale tick never reaches Load.
        if (!_playing) return;
        _playing = false;
        _overlay.Visibility = Visibility.Visible;
        // Load throws away the animated transforms, masks and opacities. The screen returns to the
        // model's state with handles rebuilt.
        Load(_t, _theme);   // fresh elements and containers, the end state, back under the handles
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        // A click during a preview still takes focus but starts no drag.
        if (_playing) return;
        _start = e.GetPosition(_world);
        _moved = false;
        var addTo = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Only the handles carry an int Tag, and the frames and marquee are not hit-testable. A
        // Rectangle source with an int Tag is therefore always a handle.
        if (e.OriginalSource is Rectangle { Tag: int handle } && Selection.Count == 1)
        { _drag = DragMode.Resize; _handle = handle; }
        else if (TopAt(_start) is { } top)
        {
            if (addTo)
            {
                // Ctrl-click toggles an element into or out of the selection rather than
                // starting a move.
                var set = Selection.ToList();
                if (!set.Remove(top)) set.Add(top);
                Select(set);
                // A Ctrl-click that took the element out of the selection ends here, so no move
                // starts.
                if (!Selection.Contains(top)) return;
            }
            else if (!Selection.Contains(top)) Select([top]);
            _drag = DragMode.Move;
        }
        else
        {
            if (!addTo) Select([]);   // an empty click starts a rubber band
            _drag = DragMode.Marquee;
            _marquee.Width = _marquee.Height = 0;
        }

        // The start boxes are taken once per press, and every move is measured from them and from
        // _start. The offset is absolute, so rounding and snapping never build up across mouse
        // moves. Locked elements stay in the selection but never move.
        _startRects.Clear();
        foreach (var s in Selection.Where(s => !Locked.Contains(s)))
            _startRects[s] = Box(s);
        // Capture keeps moves and the button-up arriving after the pointer leaves the screen.
        // Losing capture ends the drag through LostMouseCapture.
        _world.CaptureMouse();
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_drag == DragMode.None || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(_world);
        var d = p - _start;
        // The 2-pixel dead zone is converted to design units, so a click still counts as a click
        // at any zoom.
        if (!_moved && Math.Abs(d.X) < 2 * UnitsPerPixel && Math.Abs(d.Y) < 2 * UnitsPerPixel) return;   // distance in pixels, not design units
        _moved = true;
        var magnets = (Keyboard.Modifiers & ModifierKeys.Alt) == 0;   // Alt frees the pointer from the screen's lines
        HideSnaps();

        switch (_drag)
        {
            case DragMode.Marquee:
                var band = new Rect(_start, p);
                Canvas.SetLeft(_marquee, band.X); Canvas.SetTop(_marquee, band.Y);
                _marquee.Width = band.Width; _marquee.Height = band.Height;
                _marquee.Visibility = Visibility.Visible;
                return;

            // When every selected element is locked there are no start boxes, so this case does
            // not match and the default returns without raising Edited.
            case DragMode.Move when _startRects.Count > 0:
            {
                // The move a snap wants is the selection's own bounding box, not one element's rect and then a compensation on every element
                var union = Rect.Empty;
                foreach (var s in _startRects.Values) union.Union(s);
                var r = new Rect(union.X + d.X, union.Y + d.Y, union.Width, union.Height);
                if (magnets) r = SnapMove(r);
                // Snapping happens on the unrounded box and only the final offset is rounded. The
                // same whole-unit dx and dy go to every element, which keeps their spacing exact.
                var dx = Math.Round(r.X - union.X);
                var dy = Math.Round(r.Y - union.Y);
                foreach (var (el, start) in _startRects)
                {
                    el.X = start.X + dx; el.Y = start.Y + dy;
                    Place(el);
                }
                break;
            }

            // Resize applies only to a single unlocked element, the only case in which handles are
            // shown.
            case DragMode.Resize when _startRects.Count == 1:
            {
                var (el, start) = _startRects.First();
                var s = Resize(start, _handle, d, (Keyboard.Modifiers & ModifierKeys.Shift) != 0, magnets);
                el.X = Math.Round(s.X); el.Y = Math.Round(s.Y);
                el.W = Math.Round(s.Width); el.H = Math.Round(s.Height);
                Place(el);
                break;
            }

            default:
                return;
        }
        PlaceOverlay();
        // true marks an edit still in progress. The false that ends it comes from EndDrag, and
        // only if the pointer actually moved.
        Edited?.Invoke(true);
    }

    private void EndDrag()
    {
        if (_drag == DragMode.None) return;
        var was = _drag;
        _drag = DragMode.None;
        // _drag is reset before the capture is released because releasing raises LostMouseCapture,
        // which calls EndDrag again; that nested call then finds None and returns instead of
        // finishing the drag twice.
        if (_world.IsMouseCaptured) _world.ReleaseMouseCapture();
        HideSnaps();
        if (was == DragMode.Marquee)
        {
            _marquee.Visibility = Visibility.Collapsed;
            // A click with no movement has already cleared the selection in OnDown, unless Ctrl
            // was held.
            if (!_moved) return;
            var area = new Rect(Canvas.GetLeft(_marquee), Canvas.GetTop(_marquee), _marquee.Width, _marquee.Height);
            var picked = _t.Elements.Where(el => !Hidden.Contains(el) && !Locked.Contains(el) && area.IntersectsWith(Box(el)));
            var addTo = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Select drops duplicates, so a Ctrl-band over elements already selected adds nothing
            // twice.
            Select(addTo ? Selection.Concat(picked) : picked);
        }
        else if (_moved) Edited?.Invoke(false);
    }

    /// <summary>
    /// What one handle does to the start rectangle for this drag — proportionally when shift
    /// is held, and holding the box above a minimum size, docking a moved edge to a line on
    /// the way if magnets is on.
    /// </summary>
    private Rect Resize(Rect s, int handle, Vector d, bool proportional, bool magnets)
    {
        // Handle indexes run clockwise from top-left, matching HandlePoint and the cursor array.
        // 0, 7 and 6 are the three handles on the left side.
        var west = handle is 0 or 7 or 6;
        var east = handle is 2 or 3 or 4;
        var north = handle is 0 or 1 or 2;
        var south = handle is 4 or 5 or 6;
        var left = s.Left;
        var top = s.Top;
        var right = s.Right;
        var bottom = s.Bottom;
        if (west) left = Snap(left + d.X, vertical: true, magnets);
        if (east) right = Snap(right + d.X, vertical: true, magnets);
        if (north) top = Snap(top + d.Y, vertical: false, magnets);
        if (south) bottom = Snap(bottom + d.Y, vertical: false, magnets);
        // The minimum size is enforced from the side being dragged, so the opposite edge stays
        // put. This runs after snapping, so it can pull an edge back off its line.
        if (right - left < MinSide) { if (west) left = right - MinSide; else right = left + MinSide; }
        if (bottom - top < MinSide) { if (north) top = bottom - MinSide; else bottom = top + MinSide; }
        // This runs only for corner handles. The size checks keep the aspect divisions away from
        // zero.
        if (proportional && (west || east) && (north || south) && s.Height > 0 && s.Width > 0)
        {
            var aspect = s.Width / s.Height;
            var w = right - left;
            var h = bottom - top;
            // The larger of the two proposed sizes wins and the other follows the start aspect.
            // For a 200×100 start dragged to 300×120, the aspect is 2 and 300 / 2 = 150 ≥ 120, so
            // the result is 300×150.
            if (w / aspect >= h) h = w / aspect; else w = h * aspect;
            if (west) left = right - w; else right = left + w;
            if (north) top = bottom - h; else bottom = top + h;
        }
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>A box as a rect in design units.</summary>
    private static Rect Box(TemplateElement e) => new(e.X, e.Y, Math.Max(0, e.W), Math.Max(0, e.H));
}
