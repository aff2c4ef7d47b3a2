/*
 * Drives the program graphics canvas. Logos, text titles, lower-third banners, tickers, clock and
 * timer boxes and templates go on and off air as WPF elements on one Canvas. Each element on air
 * is tracked in _activeElements under the string hash of a tag such as logo_{Id}. Delayed removals
 * check that the entry still points at their own element, so a newer show of the same overlay
 * stays up. DispatcherTimers drive auto-hide, live texts, countdowns and redraw signalling, and
 * CanvasChanged tells listeners after each change whether something animates. SetCanvas,
 * RedrawActiveOverlays, SuspendOverlays and ResumeOverlays rebuild or park everything from the
 * models' IsActive flags.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZenvaTec.Models;
using ZenvaTec.Helpers;

namespace ZenvaTec.Services;

/// <summary>
/// The embedded 1920×1080 graphics surface.
/// • Switching canvases (SetCanvas) calls RedrawActiveOverlays.
/// • Templates come from <see cref="TitleTemplateService"/>.
/// </summary>
public partial class GraphicsService
{
    private readonly LoggingService _logger;
    /// <summary>
    /// Null until SetCanvas is called. Most Show methods return without doing anything while it is
    /// null.
    /// </summary>
    private Canvas? _canvas;
    /// <summary>
    /// A one-second timer that refreshes live template texts. It exists only while some live
    /// template has a clock field; UpdateTemplateClock creates it and drops it.
    /// </summary>
    private DispatcherTimer? _templateClock;

    /// <summary>The native composition size every overlay picks its position and offsets from.</summary>
    public const double ScreenWidth = 1920, ScreenHeight = 1080;

    /// <summary>Safe area: the outermost 5 % of the frame.</summary>
    public const int SafeX = 96, SafeY = 54;

    // ===== moving graphics =====
    /// <summary>Plays animated graphic files; null when not available.</summary>
    public AnimatedGraphics? Animated { get; set; }

    /// <summary>True when the file is an animation clip rather than a still picture.</summary>
    private bool IsAnimated(string path) => Animated != null && AnimatedGraphics.Handles(path);

    /// <summary>How many .xaml titles are running their exit animation right now.</summary>
    private int _xamlExiting;
    /// <summary>
    /// The timer owned by UpdateXamlBurn; it is non-null only while XAML titles are moving or
    /// exiting.
    /// </summary>
    private DispatcherTimer? _xamlBurn;
    /// <summary>The latest showing of each moving lower third, keyed by its tag.</summary>
    private readonly Dictionary<string, object> _animatedBannerShows = new();

    /// <summary>Fits the image's natural size into the requested width/height, keeping its
    /// proportions; a single given edge sets the scale on its own.</summary>
    private static Size FitNatural(double iw, double ih, double width, double height)
    {
        // An unknown natural size yields the requested box, floored to 1. For example, a 400×200
        // image in a 100×100 box scales by min(0.25, 0.5) to 100×50. Given only a width of 300, it
        // becomes 300×150; given neither edge, it keeps 400×200.
        if (iw <= 0 || ih <= 0) return new Size(Math.Max(1, width), Math.Max(1, height));
        if (width > 0 && height > 0)
        {
            var fit = Math.Min(width / iw, height / ih);
            return new Size(iw * fit, ih * fit);
        }
        if (width > 0) return new Size(width, ih * width / iw);
        if (height > 0) return new Size(iw * height / ih, height);
        return new Size(iw, ih);
    }

    /// <summary>Shows a moving logo: it loops for as long as it is on air, right where its corner
    /// is pinned.</summary>
    private void ShowAnimatedLogo(LogoOverlay logo)
    {
        // Any still element under this logo's tag is taken off first; the animated player then
        // shows the clip under the same tag.
        RemoveElement($"logo_{logo.Id}");
        Animated!.Show($"logo_{logo.Id}", logo.FilePath,
            (iw, ih) =>
            {
                // The player supplies the clip's natural size. It is placed with the same LogoBox
                // used for still logos, so both kinds land on the same pin.
                var box = LogoBox(logo, FitNatural(iw, ih, logo.Width, logo.Height));
                return (box.X, box.Y, box.Width, box.Height);
            },
            logo.Opacity, loop: true, logo.ZIndex,
            onComplete: () => Application.Current?.Dispatcher.BeginInvoke(() => logo.IsActive = false));
        logo.IsActive = true;
        _logger.Info($"Logo animado mostrado: {logo.Name} ({logo.Position})");
    }

    /// <summary>Shows a moving lower third: it loops while on air and comes off once its
    /// duration runs out.</summary>
    private void ShowAnimatedBanner(BannerOverlay banner)
    {
        RemoveElement($"banner_{banner.Id}");
        Animated!.Show($"banner_{banner.Id}", banner.FilePath,
            (iw, ih) =>
            {
                var box = BannerBox(banner, FitNatural(iw, ih, banner.Width, banner.Height));
                return (box.X, box.Y, box.Width, box.Height);
            },
            banner.Opacity, loop: true, onComplete: () =>
                Application.Current?.Dispatcher.BeginInvoke(() => banner.IsActive = false));
        banner.IsActive = true;
        // A fresh token for each show. The duration timer hides the banner only while its token is
        // still the latest one for this tag, so a timer from an earlier show can't take down a
        // re-shown banner.
        var show = new object();
        _animatedBannerShows[$"banner_{banner.Id}"] = show;
        if (banner.DurationSec > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(banner.DurationSec) };
            timer.Tick += (_, _) => { timer.Stop(); if (banner.IsActive && _animatedBannerShows.TryGetValue($"banner_{banner.Id}", out var cur) && ReferenceEquals(cur, show)) HideBanner(banner); };
            timer.Start();
        }
        _logger.Info($"Banner animado mostrado: {banner.Name}");
    }

    // ===== banner =====
    public void ShowBanner(BannerOverlay banner)
    {
        // A missing canvas or file returns without touching IsActive.
        if (_canvas == null || !File.Exists(banner.FilePath)) return;
        if (IsAnimated(banner.FilePath)) { ShowAnimatedBanner(banner); return; }
        RemoveElement($"banner_{banner.Id}");
        // A file that can't be used directly is converted first; the banner goes up once it is ready.
        var png = SafeImage.UsablePathForAir(banner.FilePath, ok =>
        {
            if (ok && banner.IsActive) ShowBanner(banner);
            else if (!ok) banner.IsActive = false;
        }, out var pending);
        // While a conversion runs, IsActive stays true, so the toggle reads on until the callback
        // arrives.
        if (png == null) { banner.IsActive = pending; return; }
        var source = SafeImage.LoadDirect(png);
        if (source == null) { banner.IsActive = false; return; }
        try
        {
            // The image starts invisible and fades up to the banner's opacity.
            var img = new Image { Source = source, Opacity = 0, Tag = $"banner_{banner.Id}" };
            ApplyBanner(img, banner);
            // Width or height may be NaN (automatic), so the final box is known only once layout
            // measures the image. Each size change re-pins it through BannerBox.
            img.SizeChanged += (_, _) =>
            {
                if (_canvas == null) return;
                var box = BannerBox(banner, new Size(img.ActualWidth, img.ActualHeight));
                Canvas.SetLeft(img, box.X);
                Canvas.SetTop(img, box.Y);
                Changed(false);
            };

            var fadeIn = new DoubleAnimation(0, banner.Opacity, TimeSpan.FromMilliseconds(banner.AnimationMs));
            img.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            Changed(true);

            _canvas.Children.Add(img);
            Changed(true);
            // Storing the element under the tag's hash replaces the previous entry for this
            // banner.
            _activeElements[$"banner_{banner.Id}".GetHashCode()] = img;
            banner.IsActive = true;

            if (banner.DurationSec > 0)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(banner.DurationSec) };
                // The timer hides the banner only if the tracked element is still this image, so
                // an old timer ignores a later show.
                timer.Tick += (_, _) => { timer.Stop(); if (_activeElements.TryGetValue($"banner_{banner.Id}".GetHashCode(), out var current) && ReferenceEquals(current, img)) HideBanner(banner); };
                timer.Start();
            }
            _logger.Info($"Banner mostrado: {banner.Name}");
        }
        catch (Exception ex) { _logger.Error($"Error mostrando banner: {banner.Name}", ex); }
    }

    /// <summary>
    /// Handles both kinds, because either the animated player or a still image may be showing under
    /// this tag. IsActive is cleared at once, while the still image keeps fading.
    /// </summary>
    public void HideBanner(BannerOverlay banner)
    {
        Animated?.Hide($"banner_{banner.Id}");
        var key = $"banner_{banner.Id}".GetHashCode();
        if (_activeElements.TryGetValue(key, out var element))
        {
            // With no From value the fade starts from the current opacity; an AnimationMs of zero
            // or less uses 300 ms.
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(banner.AnimationMs > 0 ? banner.AnimationMs : 300));
            fadeOut.Completed += (_, _) =>
            {
                _canvas?.Children.Remove(element);
                Changed(false);
                // A ShowBanner during the fade has already replaced the entry, so the identity
                // check leaves the new element tracked.
                if (_activeElements.TryGetValue(key, out var current) && ReferenceEquals(current, element)) _activeElements.Remove(key);
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            Changed(true);
        }
        banner.IsActive = false;
    }

    public void ToggleBanner(BannerOverlay banner)
    {
        if (banner.IsActive) HideBanner(banner); else ShowBanner(banner);
    }

    // ===== all overlays =====
    public bool AnyActive =>
        Logos.Any(l => l.IsActive) || CGTexts.Any(c => c.IsActive) || Banners.Any(b => b.IsActive)
        || Tickers.Any(t => t.IsActive) || Timers.Any(t => t.IsActive) || TemplateGraphics.Any(t => t.IsActive);

    /// <summary>
    /// Takes everything off at once with no fades. Tracking, flags, template state, clock and timer
    /// tickers and live-text timers are all reset.
    /// </summary>
    public void ClearAll()
    {
        Animated?.Clear();
        _canvas?.Children.Clear();
        Changed(false);
        _activeElements.Clear();
        foreach (var l in Logos) l.IsActive = false;
        foreach (var c in CGTexts) c.IsActive = false;
        foreach (var b in Banners) b.IsActive = false;
        foreach (var t in Tickers) t.IsActive = false;
        foreach (var t in Timers) t.IsActive = false;
        foreach (var t in TemplateGraphics) t.IsActive = false;
        // StopAllTemplates removes the running XAML storyboards and zeroes the exit counter, after
        // the canvas has already been emptied.
        StopAllTemplates();
        foreach (var timer in _activeTimers.Values) timer.Stop();
        _activeTimers.Clear();
        foreach (var timer in _liveTexts.Values) timer.Stop();
        _liveTexts.Clear();
        _logger.Info("Todos los overlays removidos");
    }

    /// <summary>Takes every active overlay off the canvas and remembers it for <see cref="ResumeOverlays"/>.</summary>
    public void SuspendOverlays()
    {
        // Starts a new list, so an earlier suspension that was never resumed is dropped.
        _suspendedOverlays.Clear();
        // IsActive flags are left unchanged. The parked overlays still read as on air, and
        // ResumeOverlays or RedrawActiveOverlays shows them again.
        foreach (var l in Logos) if (l.IsActive) _suspendedOverlays.Add(l);
        foreach (var c in CGTexts) if (c.IsActive) _suspendedOverlays.Add(c);
        foreach (var b in Banners) if (b.IsActive) _suspendedOverlays.Add(b);
        foreach (var t in Tickers) if (t.IsActive) _suspendedOverlays.Add(t);
        foreach (var t in Timers) if (t.IsActive) _suspendedOverlays.Add(t);
        foreach (var t in TemplateGraphics) if (t.IsActive) _suspendedOverlays.Add(t);
        StopAllTemplates();
        Animated?.Clear();
        if (_canvas != null)
        {
            _canvas.Children.Clear();
            Changed(false);
        }
        _activeElements.Clear();
        foreach (var timer in _activeTimers.Values) timer.Stop();
        _activeTimers.Clear();
        foreach (var timer in _liveTexts.Values) timer.Stop();
        _liveTexts.Clear();
        _logger.Info($"Overlays suspendidos temporalmente: {_suspendedOverlays.Count} elementos.");
    }

    public void ResumeOverlays()
    {
        // With no canvas the list is kept, so a later call can still resume it.
        if (_canvas == null) return;
        _logger.Info($"Reanudando {_suspendedOverlays.Count} overlays suspendidos.");
        foreach (var overlay in _suspendedOverlays)
        {
            switch (overlay)
            {
                case LogoOverlay logo: ShowLogo(logo); break;
                case CGText cg: ShowCG(cg); break;
                case BannerOverlay banner: ShowBanner(banner); break;
                case TickerOverlay ticker: ShowTicker(ticker); break;
                case TimerOverlay timer: ShowTimer(timer); break;
                // Templates come back through the animated entrance path.
                case TemplateGraphic template: ShowTemplate(template); break;
            }
        }
        _suspendedOverlays.Clear();
    }

    /// <summary>Raised whenever the canvas content changes; the flag tells whether an animation is running.</summary>
    public event Action<bool>? CanvasChanged;

    private void Changed(bool animated) => CanvasChanged?.Invoke(animated);

    public GraphicsService(LoggingService logger)
    {
        _logger = logger;
    }

    public void SetCanvas(Canvas canvas)
    {
        // The old canvas is emptied so no elements stay behind on it. The new canvas is then
        // filled from the IsActive flags by RedrawActiveOverlays.
        if (_canvas != null)
        {
            try { _canvas.Children.Clear(); } catch { }
            Changed(false);
        }
        _activeElements.Clear();
        _canvas = canvas;
        _logger.Info("GraphicsService conectado al OverlayCanvas");
        RedrawActiveOverlays();
    }

    /// <summary>
    /// The active lists are taken before teardown; clearing leaves every IsActive flag in place. CG
    /// live-text timers aren't stopped here, because ShowCG replaces each one through
    /// StartLiveText.
    /// </summary>
    public void RedrawActiveOverlays()
    {
        if (_canvas == null) return;
        _logger.Info("Redibujando overlays activos en el nuevo canvas.");
        var logos = Logos.Where(l => l.IsActive).ToList();
        var cgs = CGTexts.Where(c => c.IsActive).ToList();
        var banners = Banners.Where(b => b.IsActive).ToList();
        var tickers = Tickers.Where(t => t.IsActive).ToList();
        var timers = Timers.Where(tm => tm.IsActive).ToList();
        var templates = TemplateGraphics.Where(tg => tg.IsActive).ToList();

        Animated?.Clear();
        _canvas.Children.Clear();
        Changed(false);
        _activeElements.Clear();
        foreach (var timer in _activeTimers.Values) timer.Stop();
        _activeTimers.Clear();
        StopAllTemplates();

        // Elements are added in this order, and for equal ZIndex values the order decides which
        // draws on top.
        foreach (var l in logos) ShowLogo(l);
        foreach (var c in cgs) ShowCG(c);
        foreach (var b in banners) ShowBanner(b);
        foreach (var t in tickers) ShowTicker(t);
        foreach (var tm in timers) ShowTimer(tm);
        foreach (var tg in templates) ShowTemplate(tg);
    }

    // ===== logo =====
    public void ShowLogo(LogoOverlay logo)
    {
        // A missing canvas or file returns early, leaving IsActive as it was.
        if (_canvas == null || !File.Exists(logo.FilePath)) return;
        if (IsAnimated(logo.FilePath)) { ShowAnimatedLogo(logo); return; }
        RemoveElement($"logo_{logo.Id}");
        // A file that can't be used directly is converted first; the logo goes up once it is ready.
        var png = SafeImage.UsablePathForAir(logo.FilePath, ok =>
        {
            if (ok && logo.IsActive) ShowLogo(logo);
            else if (!ok) logo.IsActive = false;
        }, out var pending);
        // A pending conversion keeps the logo marked active; the callback shows it once the
        // converted file is ready.
        if (png == null) { logo.IsActive = pending; return; }
        var source = SafeImage.LoadDirect(png);
        if (source == null) { logo.IsActive = false; return; }
        try
        {
            var img = new Image { Source = source, Opacity = logo.Opacity, };
            ApplyLogo(img, logo);
            // Offsets are measured inward from the chosen corner. An unknown position falls back
            // to top right, the same default LogoBox uses.
            switch (logo.Position)
            {
                case "TopLeft": Canvas.SetLeft(img, logo.OffsetX); Canvas.SetTop(img, logo.OffsetY); break;
                case "TopRight": Canvas.SetRight(img, logo.OffsetX); Canvas.SetTop(img, logo.OffsetY); break;
                case "BottomLeft": Canvas.SetLeft(img, logo.OffsetX); Canvas.SetBottom(img, logo.OffsetY); break;
                case "BottomRight": Canvas.SetRight(img, logo.OffsetX); Canvas.SetBottom(img, logo.OffsetY); break;
                // Center re-centres on every size change of the image, plus the offsets.
                case "Center": CenterOnCanvas(img, logo.OffsetX, logo.OffsetY); break;
                default: Canvas.SetRight(img, logo.OffsetX); Canvas.SetTop(img, logo.OffsetY); break;
            }
            Panel.SetZIndex(img, logo.ZIndex);
            img.Tag = $"logo_{logo.Id}";

            // The fade-in always lasts 500 ms and ends at the logo's own opacity.
            var fadeIn = new DoubleAnimation(0, logo.Opacity, TimeSpan.FromMilliseconds(500));
            img.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            Changed(true);

            _canvas.Children.Add(img);
            Changed(true);
            // Re-keying under the same tag hash replaces any earlier entry for this logo.
            _activeElements[$"logo_{logo.Id}".GetHashCode()] = img;
            logo.IsActive = true;
            _logger.Info($"Logo mostrado: {logo.Name} ({logo.Position})");
        }
        catch (Exception ex) { _logger.Error($"Error mostrando logo: {logo.Name}", ex); }
    }

    /// <summary>
    /// The animated clip, if any, and the still image are both taken down. The still image fades
    /// over a fixed 300 ms before it leaves the canvas.
    /// </summary>
    public void HideLogo(LogoOverlay logo)
    {
        Animated?.Hide($"logo_{logo.Id}");
        var key = $"logo_{logo.Id}".GetHashCode();
        if (_activeElements.TryGetValue(key, out var element))
        {
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
            fadeOut.Completed += (_, _) =>
            {
                _canvas?.Children.Remove(element);
                Changed(false);
                if (_activeElements.TryGetValue(key, out var current) && ReferenceEquals(current, element)) _activeElements.Remove(key);
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            Changed(true);
        }
        logo.IsActive = false;
        _logger.Info($"Logo ocultado: {logo.Name}");
    }

    public void ToggleLogo(LogoOverlay logo)
    {
        if (logo.IsActive) HideLogo(logo); else ShowLogo(logo);
    }

    // ===== text (CG) =====
    public void ShowCG(CGText cg)
    {
        if (_canvas == null) return;
        // Any earlier element for this title is removed first, so repeated shows don't stack
        // copies.
        RemoveElement($"cg_{cg.Id}");
        try
        {
            var border = new Border { Tag = $"cg_{cg.Id}" };
            var text = new TextBlock();
            // The text is resolved once here; StartLiveText keeps clock and date fields current
            // afterwards.
            ApplyTitle(border, text, cg, ResolveTemplate(cg));
            // Upper uses MarginBottom as the distance from the top edge. An unknown position
            // leaves the element at the canvas origin, which matches TitleBox's default.
            switch (cg.Position)
            {
                case "LowerThird":
                    Canvas.SetLeft(border, cg.MarginLeft); Canvas.SetBottom(border, cg.MarginBottom); break;
                case "Upper":
                    Canvas.SetLeft(border, cg.MarginLeft); Canvas.SetTop(border, cg.MarginBottom); break;
                case "Center":
                    CenterOnCanvas(border); break;
            }
            // The live-text timer holds this TextBlock and rewrites it in place.
            StartLiveText(cg, text);
            border.Opacity = 0;
            // Every branch builds the same opacity fade from 0 to 1; only the duration differs.
            // FadeIn and SlideUp use AnimationMs, and anything else uses 300 ms.
            var fadeIn = cg.AnimationIn switch
            {
                "FadeIn" => new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(cg.AnimationMs)),
                "SlideUp" => new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(cg.AnimationMs)),
                _ => new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)),
            };
            border.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            Changed(true);

            _canvas.Children.Add(border);
            Changed(true);
            _activeElements[$"cg_{cg.Id}".GetHashCode()] = border;
            cg.IsActive = true;

            // The hide timer checks that the tracked element is still this border, so an earlier
            // show's timer leaves a newer show up.
            if (cg.DurationSec > 0)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(cg.DurationSec) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    if (_activeElements.TryGetValue($"cg_{cg.Id}".GetHashCode(), out var current) && ReferenceEquals(current, border))
                        HideCG(cg);
                };
                timer.Start();
            }
            _logger.Info($"CG mostrado: {cg.Name}");
        }
        catch (Exception ex) { _logger.Error($"Error mostrando CG: {cg.Name}", ex); }
    }

    /// <summary>
    /// The live text and the backdrop stop at once; only the title itself fades.
    /// </summary>
    public void HideCG(CGText cg)
    {
        StopLiveText(cg);
        HideCGBackdrop(cg.Id);
        var key = $"cg_{cg.Id}".GetHashCode();
        if (_activeElements.TryGetValue(key, out var element))
        {
            // An AnimationMs of zero or less falls back to a 300 ms fade.
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(cg.AnimationMs > 0 ? cg.AnimationMs : 300));
            fadeOut.Completed += (_, _) =>
            {
                _canvas?.Children.Remove(element);
                Changed(false);
                if (_activeElements.TryGetValue(key, out var current) && ReferenceEquals(current, element)) _activeElements.Remove(key);
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            Changed(true);
        }
        cg.IsActive = false;
    }

    public void ToggleCG(CGText cg)
    {
        if (cg.IsActive) HideCG(cg); else ShowCG(cg);
    }

    // ===== helpers =====
    private void RemoveElement(string tag)
    {
        // Removes at once, with no fade. A redraw is signalled only when something was actually
        // removed.
        var key = tag.GetHashCode();
        if (_activeElements.TryGetValue(key, out var el))
        {
            _canvas?.Children.Remove(el);
            Changed(false);
            _activeElements.Remove(key);
        }
    }

    /// <summary>Replaces the {clock}/{hora}/{hora_corta}/{fecha} fields with the current time.</summary>
    private static string ResolveTemplate(CGText cg)
    {
        // One Now value feeds every field, so time and date agree within a single render.
        var now = DateTime.Now;
        // {fecha} gives the weekday, day number and month name in Spanish.
        return cg.Content
            .Replace("{clock}", now.ToString("HH:mm:ss"))
            .Replace("{hora}", now.ToString("HH:mm:ss"))
            .Replace("{hora_corta}", now.ToString("HH:mm"))
            .Replace("{fecha}", now.ToString("dddd d 'de' MMMM", new System.Globalization.CultureInfo("es")));
    }

    /// <summary>True when the content has fields that need the clock ticking.</summary>
    private static bool HasLiveFields(CGText cg)
        => cg.Content.Contains("{hora", StringComparison.Ordinal)
           || cg.Content.Contains("{clock}", StringComparison.Ordinal)
           || cg.Content.Contains("{fecha}", StringComparison.Ordinal);

    /// <summary>
    /// The one-second tick resolves the content again and writes it only when it differs. For
    /// example, content with just {hora_corta} changes the text once a minute, and the other ticks
    /// signal nothing.
    /// </summary>
    private void StartLiveText(CGText cg, TextBlock text)
    {
        // Stopping first keeps each title at one timer when it is shown again.
        StopLiveText(cg);
        if (!HasLiveFields(cg)) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            var t = ResolveTemplate(cg);
            if (text.Text == t) return;
            text.Text = t;
            Changed(false);
        };
        timer.Start();
        _liveTexts[cg] = timer;
    }

    private void StopLiveText(CGText cg)
    {
        if (_liveTexts.Remove(cg, out var timer)) timer.Stop();
    }

    /// <summary>
    /// The explicit canvas Width or Height is used when set, otherwise the actual size. For
    /// example, a 400-wide element on a 1920-wide canvas gets Left = 760 + dx. The element
    /// re-centres on every size change.
    /// </summary>
    private void CenterOnCanvas(FrameworkElement element, double dx = 0, double dy = 0)
    {
        void Center()
        {
            if (_canvas == null) return;
            var cw = double.IsNaN(_canvas.Width) ? _canvas.ActualWidth : _canvas.Width;
            var ch = double.IsNaN(_canvas.Height) ? _canvas.ActualHeight : _canvas.Height;
            Canvas.SetLeft(element, (cw - element.ActualWidth) / 2 + dx);
            Canvas.SetTop(element, (ch - element.ActualHeight) / 2 + dy);
            Changed(false);
        }
        element.SizeChanged += (_, _) => Center();
        Center();
    }

    private static SolidColorBrush ParseBrush(string hex)
    {
        try
        {
            // Any string the converter rejects becomes white.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch { return new SolidColorBrush(Colors.White); }
    }

    /// <summary>Muestra el CG con una imagen de fondo detrás; el fondo puede ser un gráfico animado.</summary>
    public void ShowCGWithBackdrop(CGText cg, string? backdropPath, double widthPercent, int offsetX, int offsetY)
    {
        // The old backdrop goes first, and the title is shown even when no backdrop follows.
        HideCGBackdrop(cg.Id);
        ShowCG(cg);
        if (_canvas == null || string.IsNullOrWhiteSpace(backdropPath)) return;
        if (!File.Exists(backdropPath))
        {
            _logger.Warn($"Fondo del «{cg.Name}» omitido: no existe {backdropPath}");
            return;
        }

        // The backdrop width is a share of the frame, clamped to between 1 and 100 percent. For
        // example, 50 gives 960 px, and the height follows the image's proportions because
        // FitNatural gets 0 for it.
        var width = ScreenWidth * Math.Clamp(widthPercent, 1, 100) / 100.0;
        var tag = $"cg_{cg.Id}_fondo";
        if (IsAnimated(backdropPath))
        {
            Animated!.Show(tag, backdropPath,
                (iw, ih) =>
                {
                    var size = FitNatural(iw, ih, width, 0);
                    // TitleBox pins the backdrop with the title's own rule, using the backdrop's
                    // size, and the offsets then shift it. A LowerThird backdrop's bottom edge
                    // sits on the title's margin line.
                    var box = TitleBox(cg, size);
                    return (box.X + offsetX, box.Y + offsetY, size.Width, size.Height);
                },
                1, loop: true, onComplete: () => { });
            // The stored action is what HideCGBackdrop runs to take this backdrop off.
            _cgBackdrops[cg.Id] = () => Animated.Hide(tag);
            _logger.Info($"Fondo animado del «{cg.Name}»: {Path.GetFileName(backdropPath)} ({widthPercent:0} % del programa)");
            return;
        }
        var source = SafeImage.Load(backdropPath);
        if (source == null)
        {
            _logger.Warn($"Fondo del «{cg.Name}» omitido: no se pudo leer {Path.GetFileName(backdropPath)}");
            return;
        }
        RemoveElement(tag);
        // The size comes from the bitmap's pixel dimensions.
        var size2 = FitNatural(source.PixelWidth, source.PixelHeight, width, 0);
        var box2 = TitleBox(cg, size2);
        var layer = new Image
        {
            Source = source, Stretch = Stretch.Fill, Width = size2.Width, Height = size2.Height, Tag = tag,
        };
        Canvas.SetLeft(layer, box2.X + offsetX);
        Canvas.SetTop(layer, box2.Y + offsetY);
        // fondo aparte, detrás del título
        Panel.SetZIndex(layer, -1);
        _canvas.Children.Add(layer);
        // Tracked like other elements, so RemoveElement(tag) can later take it off.
        _activeElements[tag.GetHashCode()] = layer;
        _cgBackdrops[cg.Id] = () => RemoveElement(tag);
        Changed(false);
        _logger.Info($"Fondo fijo del «{cg.Name}»: {Path.GetFileName(backdropPath)} ({widthPercent:0} % del programa)");
    }

    private void HideCGBackdrop(long cgId)
    {
        // Removing before invoking means each backdrop's removal runs at most once.
        if (_cgBackdrops.Remove(cgId, out var remove)) remove();
    }

    // ===== in-app preview =====
    public ScreenGraphic? PreviewGraphic { get; private set; }
    public event Action? PreviewChanged;

    /// <summary>Posa un gráfico en la vista previa de la app (nunca va al aire).</summary>
    public void ShowInPreview(ScreenGraphic graphic)
    {
        // PreviewChanged is raised on every call, so the preview re-renders; the log line is
        // written only when the graphic differs.
        var changed = !ReferenceEquals(PreviewGraphic, graphic);
        PreviewGraphic = graphic;
        PreviewChanged?.Invoke();
        if (changed)
            _logger.Info($"Gráfico en el previo: {graphic.KindName} «{graphic.Name}»");
    }

    /// <summary>Re-renders the preview if this graphic is the one being previewed.</summary>
    public void PreviewEdited(ScreenGraphic graphic)
    {
        if (ReferenceEquals(PreviewGraphic, graphic))
            PreviewChanged?.Invoke();
    }

    /// <summary>Quita el gráfico del previo (o todo, si no se indica cuál).</summary>
    public void ClearPreview(ScreenGraphic? graphic = null)
    {
        // Given a graphic, the preview clears only for the same instance or one with the same Id
        // and type. With null, whatever is previewed is cleared.
        if (PreviewGraphic == null) return;
        // Una copia del mismo gráfico (mismo id y tipo) también cuenta.
        if (graphic != null && !ReferenceEquals(PreviewGraphic, graphic))
            if (PreviewGraphic.Id != graphic.Id || PreviewGraphic.GetType() != graphic.GetType())
                return;
        PreviewGraphic = null;
        PreviewChanged?.Invoke();
    }

    /// <summary>
    /// Overlays of each kind managed by the service.
    /// </summary>
    public ObservableCollection<LogoOverlay> Logos { get; } = new();
    public ObservableCollection<CGText> CGTexts { get; } = new();
    public ObservableCollection<BannerOverlay> Banners { get; } = new();
    public ObservableCollection<TickerOverlay> Tickers { get; } = new();
    public ObservableCollection<TimerOverlay> Timers { get; } = new();
    /// <summary>
    /// One element per tag, keyed by the string hash of tags such as logo_{Id}, cg_{Id},
    /// ticker_{Id} or tpl_{Id}.
    /// </summary>
    private readonly Dictionary<long, UIElement> _activeElements = new();
    /// <summary>
    /// One-second tickers of timer overlays, keyed by the overlay's Id itself rather than a tag
    /// hash.
    /// </summary>
    private readonly Dictionary<long, DispatcherTimer> _activeTimers = new();
    /// <summary>
    /// Overlays parked by SuspendOverlays until ResumeOverlays shows them again.
    /// </summary>
    private readonly List<object> _suspendedOverlays = new();
    /// <summary>
    /// One ticking timer for each CG whose content has live fields.
    /// </summary>
    private readonly Dictionary<CGText, DispatcherTimer> _liveTexts = new();
    /// <summary>
    /// A removal action for each title's backdrop, keyed by the title's Id.
    /// </summary>
    private readonly Dictionary<long, Action> _cgBackdrops = new();

    // ===== templates + backdrop =====
    public ObservableCollection<TemplateGraphic> TemplateGraphics { get; } = new();
    /// <summary>
    /// When null, every template lookup fails, so ShowTemplate logs a warning and marks the graphic
    /// inactive.
    /// </summary>
    public TitleTemplateService? Templates { get; set; }

    /// <summary>Brand theme handed to the template renderer.</summary>
    public Func<BrandTheme> Brand { get; set; } = () => new BrandTheme();

    /// <summary>
    /// «Ahora suena» values — updated through SetNowPlaying so a template can carry the
    /// artist and song title (fields {artista} and {titulo_cancion}).
    /// </summary>
    private readonly Dictionary<string, string> _nowPlaying = new()
    {
        ["artista"] = "",
        ["titulo_cancion"] = "",
    };

    /// <summary>
    /// Graphics on air and their live state. StopTemplate removes an entry before the element
    /// leaves, so exiting XAML titles are no longer listed here.
    /// </summary>
    private readonly Dictionary<TemplateGraphic, LiveTemplate> _liveTemplates = new();

    /// <summary>
    /// The tpl_ prefix keeps template keys apart from other overlay kinds with the same Id.
    /// </summary>
    private static long TemplateKey(TemplateGraphic g) => $"tpl_{g.Id}".GetHashCode();

    /// <summary>Number of graphics of every kind in the project.</summary>
    public int Count => Logos.Count + CGTexts.Count + Banners.Count + Tickers.Count + Timers.Count + TemplateGraphics.Count;

    /// <summary>Live values ({artista}/{titulo_cancion}) for open previews to fill the fields
    /// with what is on air right now. Read-only.</summary>
    public IReadOnlyDictionary<string, string> AutoValues => _nowPlaying;

    /// <summary>
    /// Nulls become empty strings, and unchanged values do nothing. Otherwise the live template
    /// texts refresh at once instead of waiting for a clock tick.
    /// </summary>
    public void SetNowPlaying(string artist, string title)
    {
        artist ??= "";
        title ??= "";
        if (_nowPlaying["artista"] == artist && _nowPlaying["titulo_cancion"] == title) return;
        _nowPlaying["artista"] = artist;
        _nowPlaying["titulo_cancion"] = title;
        RefreshLiveTexts();
    }

    /// <summary>Canvas resuelto de una plantilla con sus valores (preview).</summary>
    public Canvas? BuildTemplateVisual(TemplateGraphic g)
    {
        // The preview is built by the same renderer, with the same values and now-playing fields
        // as the air.
        var def = Templates?.Find(g.TemplateId);
        return def == null ? null : TemplateRenderer.Build(def, g.Values, Brand(), _nowPlaying);
    }

    public void ToggleTemplate(TemplateGraphic g)
    {
        if (g.IsActive) HideTemplate(g); else ShowTemplate(g);
    }

    public void ShowTemplate(TemplateGraphic g) => ShowTemplate(g, animate: true);

    /// <summary>
    /// Shows a template. animate=false redraws it on air without the entrance animation
    /// (used by RefreshTemplates after edits).
    /// </summary>
    private void ShowTemplate(TemplateGraphic g, bool animate)
    {
        // With no canvas the call does nothing, and IsActive is left as it was.
        if (_canvas == null) return;
        var t = Templates?.Find(g.TemplateId);
        if (t == null)
        {
            _logger.Warn($"No se puede poner al aire «{g.Name}»: la plantilla «{g.TemplateId}» ya no existe.");
            g.IsActive = false;
            return;
        }
        // XAML titles take their own path, and the result of that path isn't used here.
        if (t.IsXaml) { ShowXamlTemplate(g, t, animate); return; }
        StopTemplate(g);
        var key = TemplateKey(g);
        // RemoveXamlElement also removes the storyboards of any XAML title that was up under this
        // key before.
        if (_activeElements.Remove(key, out var old)) RemoveXamlElement(old);
        try
        {
            var root = TemplateRenderer.Build(t, g.Values, Brand(), _nowPlaying);
            Canvas.SetLeft(root, 0);
            Canvas.SetTop(root, 0);
            // burn is the full entrance time, delays included; it is 0 when not animating.
            var burn = animate ? AnimateIn(root, t) : 0;
            _canvas.Children.Add(root);
            _activeElements[key] = root;
            // HasClock counts only Text elements with clock or date tokens. Now-playing fields are
            // live texts too, but they refresh only through SetNowPlaying.
            var live = new LiveTemplate { Template = t, Texts = LiveTexts(root), HasClock = t.Elements
                .Any(e => e.Kind == "Text" && HasClockToken(e.Text)) };
            _liveTemplates[g] = live;
            // The auto-hide timer is attached after the entry is stored in _liveTemplates.
            live.AutoHide = AutoHideTimer(g);
            UpdateTemplateClock();
            // KeepBurning signals animated redraws for the length of the entrance.
            KeepBurning(burn);
            g.IsActive = true;
            if (animate) _logger.Info($"Plantilla al aire: «{g.Name}» ({t.Name})");
        }
        catch (Exception ex) { _logger.Error($"Error mostrando la plantilla «{g.Name}»", ex); }
    }

    /// <summary>
    /// The definition comes from the live entry, which is what is actually on air, and falls back
    /// to the current library. StopTemplate runs before either exit path.
    /// </summary>
    public void HideTemplate(TemplateGraphic g)
    {
        var def = _liveTemplates.TryGetValue(g, out var live) ? live.Template : Templates?.Find(g.TemplateId);
        var xaml = live?.Xaml;
        StopTemplate(g);
        // A vMix title plays its own exit storyboard; otherwise the template fades (and slides) out.
        if (xaml != null && g.IsActive && HideXamlTemplate(g, xaml))
        {
            // The element stays until the exit storyboard finishes or its guard fires; only the
            // flag is cleared now.
            g.IsActive = false;
            return;
        }
        var key = TemplateKey(g);
        if (_activeElements.TryGetValue(key, out var element))
        {
            // A null definition uses 300 ms, and the value is clamped to 0–5000. Zero or
            // AnimationOut "None" takes the element off at once.
            var ms = Math.Clamp(def?.AnimationMs ?? 300, 0, 5000);
            if (ms == 0 || def?.AnimationOut == "None")
            {
                RemoveXamlElement(element);
                if (_activeElements.TryGetValue(key, out var current) && ReferenceEquals(current, element)) _activeElements.Remove(key);
                Changed(false);
            }
            else
            {
                // EaseIn starts slowly and speeds up as the template leaves.
                var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(ms));
                fadeOut.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn };
                fadeOut.Completed += (_, _) =>
                {
                    RemoveXamlElement(element);
                    if (_activeElements.TryGetValue(key, out var current) && ReferenceEquals(current, element)) _activeElements.Remove(key);
                    Changed(false);
                };
                if (OutMove(def?.AnimationOut) is var move && move != null)
                {
                    // An exit move slides the whole template out while it fades.
                    if (element is FrameworkElement fe)
                    {
                        var shift = new TranslateTransform();
                        fe.RenderTransform = shift;
                        // The slide replaces the element's render transform and runs for the same
                        // time as the fade.
                        shift.BeginAnimation(move.Value.vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty,
                            new DoubleAnimation(0, move.Value.to, TimeSpan.FromMilliseconds(ms)));
                    }
                }
                element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                // KeepBurning signals animated redraws for the length of the exit.
                KeepBurning(ms);
            }
        }
        // The log line is written only when the template was on air.
        if (g.IsActive) _logger.Info($"Plantilla fuera del aire: «{g.Name}»{(xaml != null ? " — título de vMix, salida: fundido" : "")}");
        g.IsActive = false;
    }

    /// <summary>Re-applies definitions and values to templates currently on air (called after edits).</summary>
    public void RefreshTemplates()
    {
        // XAML titles are skipped; their fields update in place through ShowXamlTemplate. The list
        // is built before the loop because ShowTemplate changes _liveTemplates, which the filter
        // reads.
        foreach (var g in TemplateGraphics.Where(x => x.IsActive
                     && (!_liveTemplates.TryGetValue(x, out var l) || l.Xaml == null)).ToList())
            ShowTemplate(g, animate: false);
    }

    /// <summary>
    /// Timer that takes a template off the air once its duration in seconds has passed; none when
    /// the duration is zero.
    /// </summary>
    private DispatcherTimer? AutoHideTimer(TemplateGraphic g)
    {
        // The timer fires once, and hides only a template that is still active.
        if (g.DurationSec <= 0) return null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(g.DurationSec) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (g.IsActive) HideTemplate(g);
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// Deja de seguir un gráfico en el aire y detiene su salida automática.
    /// </summary>
    private void StopTemplate(TemplateGraphic g)
    {
        // Stops tracking and auto-hide only; the caller takes the element off the canvas.
        if (_liveTemplates.Remove(g, out var live))
            live.AutoHide?.Stop();
        UpdateTemplateClock();
    }

    private void StopAllTemplates()
    {
        // Elements stay on the canvas; the callers clear the canvas themselves.
        foreach (var live in _liveTemplates.Values)
        {
            live.AutoHide?.Stop();
            // Removing the running storyboards releases the title's animations.
            if (live.Xaml is { } xaml)
                foreach (var sb in xaml.Running)
                    try { sb.Remove(xaml.Root); } catch (Exception) { }
        }
        _liveTemplates.Clear();
        // The exit counter is zeroed along with the tracking; the Retire step of HideXamlTemplate
        // floors it at zero afterwards.
        _xamlExiting = 0;
        UpdateTemplateClock();
    }

    /// <summary>Fields that change with the clock.</summary>
    private static bool HasClockToken(string text)
        => text.Contains("{hora", StringComparison.Ordinal)
           || text.Contains("{fecha}", StringComparison.Ordinal);

    /// <summary>Any live field — clock plus «now playing».</summary>
    private static bool HasLiveToken(string text)
        => HasClockToken(text)
           || text.Contains("{artista}", StringComparison.Ordinal)
           || text.Contains("{titulo_cancion}", StringComparison.Ordinal);

    /// <summary>The live text of each field, for the clock's ticks.</summary>
    private static List<(TemplateElement element, TextBlock block)> LiveTexts(Canvas root)
    {
        // Only direct children of the root count, when tagged with a Text TemplateElement that
        // holds a live token. The TextBlock is the first child of a Grid, either directly or
        // inside a Viewbox; any other shape is skipped.
        var texts = new List<(TemplateElement, TextBlock)>();
        foreach (var child in root.Children.OfType<FrameworkElement>())
        {
            if (child.Tag is not TemplateElement te || te.Kind != "Text" || !HasLiveToken(te.Text)) continue;
            // el texto es el primer hijo del grupo
            var block = (child as Grid)?.Children is { Count: > 0 } gc ? gc[0] switch
            {
                TextBlock tb => tb,
                Viewbox { Child: TextBlock atb } => atb,
                _ => null,
            } : null;
            if (block != null) texts.Add((te, block));
        }
        return texts;
    }

    /// <summary>
    /// Re-fills the live texts of templates on air — only the changed ones, so nothing on the
    /// screen twitches on an idle clock tick.
    /// </summary>
    private void RefreshLiveTexts()
    {
        // Each live text is filled again with the template's values and the current now-playing
        // fields. Only texts that changed are written, and one redraw is signalled for the whole
        // pass.
        var changed = false;
        foreach (var (g, live) in _liveTemplates)
        {
            foreach (var (te, block) in live.Texts)
            {
                var text = TemplateRenderer.Fill(te.Text, live.Template, g.Values, _nowPlaying);
                // The uppercase pass mirrors the element's UpperCase flag, so the compared text
                // matches what was written before.
                if (te.UpperCase) text = text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                if (block.Text == text) continue;
                block.Text = text;
                changed = true;
            }
        }
        if (changed) Changed(false);
    }

    private void UpdateTemplateClock()
    {
        // The timer is created when the first clock template appears and dropped when the last one
        // leaves.
        var need = _liveTemplates.Values.Any(l => l.HasClock);
        if (need && _templateClock == null)
        {
            _templateClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _templateClock.Tick += (_, _) => RefreshLiveTexts();
            _templateClock.Start();
        }
        else if (!need && _templateClock != null)
        {
            _templateClock.Stop();
            _templateClock = null;
        }
    }

    /// <summary>Animación de entrada de los campos (fundido, deslizamiento, revelado).</summary>
    private static int AnimateIn(Canvas root, TitleTemplate t)
    {
        // Returns the total entrance time. For example, 600 ms with element delays of 0, 200 and
        // 500 returns 1100. Each delay is clamped to 0–10000 ms.
        var ms = Math.Clamp(t.AnimationMs, 0, 5000);
        if (ms == 0 || t.AnimationIn == "None") return 0;
        int maxDelay = 0;
        var duration = TimeSpan.FromMilliseconds(ms);
        foreach (var child in root.Children.OfType<FrameworkElement>())
        {
            var delay = (child.Tag as TemplateElement)?.DelayMs ?? 0;
            delay = Math.Clamp(delay, 0, 10000);
            maxDelay = Math.Max(maxDelay, delay);
            var begin = TimeSpan.FromMilliseconds(delay);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Each child fades up to its own opacity; for example, an element set to 0.8 ends at
            // 0.8, not 1.
            var target = child.Opacity;
            child.Opacity = 0;
            child.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, target, duration)
                { BeginTime = begin, EasingFunction = ease });
            switch (t.AnimationIn)
            {
                // SlideUp starts 40 px below and SlideLeft starts 70 px to the left, both easing
                // to 0. Each transform is stacked on any transform the renderer set.
                case "SlideUp": Slide(child, TranslateTransform.YProperty, 40, duration, begin, ease); break;
                case "SlideLeft": Slide(child, TranslateTransform.XProperty, -70, duration, begin, ease); break;
                case "Wipe":
                    // The scale is centred at (0,0), so the wipe grows from the element's left
                    // edge.
                    var wipe = new ScaleTransform(0, 1, 0, 0);
                    AddTransform(child, wipe);
                    wipe.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, duration)
                        { BeginTime = begin, EasingFunction = ease });
                    break;
            }
        }
        return ms + maxDelay;
    }

    private static void Slide(FrameworkElement el, DependencyProperty axis, double from, TimeSpan duration,
        TimeSpan begin, System.Windows.Media.Animation.IEasingFunction ease)
    {
        // The start offset is set on the transform so it holds through the delay before BeginTime.
        var tr = new TranslateTransform();
        tr.SetValue(axis, from);
        AddTransform(el, tr);
        tr.BeginAnimation(axis, new DoubleAnimation(from, 0, duration) { BeginTime = begin, EasingFunction = ease });
    }

    /// <summary>Adds the transform on top of any existing render transform.</summary>
    private static void AddTransform(FrameworkElement el, Transform extra)
    {
        // A new element's RenderTransform is Transform.Identity, and in that case the extra
        // transform is set alone.
        var existing = el.RenderTransform;
        if (existing != null && existing != Transform.Identity)
            el.RenderTransform = new TransformGroup { Children = { existing, extra } };
        else el.RenderTransform = extra;
    }

    /// <summary>Desplazamiento de salida según el tipo de animación.</summary>
    private static (bool vertical, double to)? OutMove(string? kind) => kind switch
    {
        "SlideDown" => (true, 40),
        "SlideUp" => (true, -40),
        "SlideLeft" => (false, -70),
        _ => null,
    };

    /// <summary>Keeps signalling animated redraws while an animation of the given length runs.</summary>
    private void KeepBurning(int ms)
    {
        // Short animations get a single signal. For example, 1500 ms signals at once and then on
        // ticks at 600, 1200 and 1800 ms, stopping on the 1800 tick.
        Changed(animated: ms > 0);
        if (ms <= 700) return;
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        timer.Tick += (_, _) =>
        {
            Changed(animated: true);
            if (DateTime.UtcNow >= until) timer.Stop();
        };
        timer.Start();
    }

    // ===== ticker (news/sports ticker) =====
    public void ShowTicker(TickerOverlay ticker)
    {
        if (_canvas == null) return;
        RemoveElement($"ticker_{ticker.Id}");
        try
        {
            // A height of 0 or less falls back to 30.
            var height = ticker.Height > 0 ? ticker.Height : 30;
            var border = new Border
            {
                Tag = $"ticker_{ticker.Id}",
                Background = ParseBrush(ticker.BackgroundColor),
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            if (ticker.Position == "Top") Canvas.SetTop(border, 0); else Canvas.SetBottom(border, 0);
            Canvas.SetLeft(border, 0);
            // The width comes from the canvas, or from the primary screen width before the canvas
            // has been measured.
            border.Width = _canvas.ActualWidth > 0 ? _canvas.ActualWidth : SystemParameters.PrimaryScreenWidth;

            // ClipToBounds keeps long strings from spilling past the banner during scroll.
            var content = new Grid { ClipToBounds = true };
            var text = new TextBlock
            {
                Text = ticker.Content,
                FontFamily = new FontFamily(ticker.FontFamily),
                FontSize = ticker.FontSize,
                Foreground = ParseBrush(ticker.FontColor),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var transform = new TranslateTransform();
            text.RenderTransform = transform;
            content.Children.Add(text);
            border.Child = content;

            _canvas.Children.Add(border);
            Changed(true);
            _activeElements[$"ticker_{ticker.Id}".GetHashCode()] = border;
            ticker.IsActive = true;

            // The scroll is built once the border loads, because the text width is known only
            // after layout. For example, right to left on 1920 with 1080-wide text runs from 1920
            // to -1080: 3000 px at 80 px/s takes 37.5 s.
            border.Loaded += (_, _) =>
            {
                var canvasWidth = _canvas.ActualWidth > 0 ? _canvas.ActualWidth : border.ActualWidth;
                text.UpdateLayout();
                var textWidth = text.ActualWidth;

                // Any direction other than LeftToRight scrolls right to left.
                var leftToRight = ticker.Direction == "LeftToRight";
                var startX = leftToRight ? -textWidth : canvasWidth;
                var endX = leftToRight ? canvasWidth : -textWidth;
                var distance = Math.Abs(startX - endX);
                var speed = ticker.ScrollSpeed > 0 ? ticker.ScrollSpeed : 80;
                var duration = distance / speed;

                var anim = new DoubleAnimation
                {
                    From = startX,
                    To = endX,
                    Duration = TimeSpan.FromSeconds(duration),
                    RepeatBehavior = ticker.IsLoop ? RepeatBehavior.Forever : new RepeatBehavior(1),
                };
                // A non-looping ticker takes itself off after one pass, but only while it is still
                // the tracked element.
                if (!ticker.IsLoop)
                {
                    anim.Completed += (_, _) =>
                    {
                        if (_activeElements.TryGetValue($"ticker_{ticker.Id}".GetHashCode(), out var current) && ReferenceEquals(current, border)) HideTicker(ticker);
                    };
                }
                transform.BeginAnimation(TranslateTransform.XProperty, anim);
            };

            if (ticker.DurationSec > 0)
            {
                var off = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ticker.DurationSec) };
                // DurationSec ends the ticker even while it loops, with the same identity check.
                off.Tick += (_, _) => { off.Stop(); if (ticker.IsActive && _activeElements.TryGetValue($"ticker_{ticker.Id}".GetHashCode(), out var current) && ReferenceEquals(current, border)) HideTicker(ticker); };
                off.Start();
            }
            _logger.Info($"Ticker mostrado: {ticker.Name}");
        }
        catch (Exception ex) { _logger.Error($"Error al mostrar ticker: {ticker.Name}", ex); }
    }

    /// <summary>
    /// Removes at once, with no fade.
    /// </summary>
    public void HideTicker(TickerOverlay ticker)
    {
        var key = $"ticker_{ticker.Id}".GetHashCode();
        if (_activeElements.TryGetValue(key, out var el))
        {
            _canvas?.Children.Remove(el);
            Changed(false);
            _activeElements.Remove(key);
        }
        ticker.IsActive = false;
        _logger.Info($"Ticker ocultado: {ticker.Name}");
    }

    public void ToggleTicker(TickerOverlay ticker)
    {
        if (ticker.IsActive) HideTicker(ticker); else ShowTicker(ticker);
    }

    // ===== timer (clock/countdown overlay) =====
    public void ShowTimer(TimerOverlay timer)
    {
        if (_canvas == null) return;
        RemoveElement($"timer_{timer.Id}");
        // The old one-second ticker is stopped, so a reshow doesn't leave two timers writing.
        if (_activeTimers.TryGetValue(timer.Id, out var existing)) { existing.Stop(); _activeTimers.Remove(timer.Id); }
        try
        {
            var border = new Border
            {
                Tag = $"timer_{timer.Id}",
                Background = ParseBrush(timer.BackgroundColor),
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(6),
            };
            var text = new TextBlock
            {
                FontFamily = new FontFamily(timer.FontFamily),
                FontSize = timer.FontSize,
                Foreground = ParseBrush(timer.FontColor),
                FontWeight = FontWeights.Bold,
            };
            border.Child = text;

            // An unknown position leaves the box at the canvas origin; Center ignores the offsets.
            switch (timer.Position)
            {
                case "TopLeft": Canvas.SetLeft(border, timer.OffsetX); Canvas.SetTop(border, timer.OffsetY); break;
                case "TopRight": Canvas.SetRight(border, timer.OffsetX); Canvas.SetTop(border, timer.OffsetY); break;
                case "BottomLeft": Canvas.SetLeft(border, timer.OffsetX); Canvas.SetBottom(border, timer.OffsetY); break;
                case "BottomRight": Canvas.SetRight(border, timer.OffsetX); Canvas.SetBottom(border, timer.OffsetY); break;
                case "Center": CenterOnCanvas(border); break;
            }

            var startTime = DateTime.Now;
            // A positive integer counts that many seconds from now; "90" ends 90 s after the show.
            // Otherwise the text is parsed as a date or time. A time of at most 8 characters with
            // no date, already past today, rolls to tomorrow. Anything unparsable shows zero.
            DateTime? countdownEnd = int.TryParse(timer.CountdownTarget, out var seconds) && seconds > 0
                ? startTime.AddSeconds(seconds)
                : DateTime.TryParse(timer.CountdownTarget, out var date)
                    ? date < startTime && date.Date == startTime.Date && timer.CountdownTarget.Length <= 8 ? date.AddDays(1) : date
                    : (DateTime?)null;
            // Spans under a day use the custom format or HH:mm:ss on DateTime.MinValue. Longer
            // spans use days first; for example, 90061 s shows as 1.01:01:01.
            string Format(TimeSpan span) => span >= TimeSpan.FromDays(1)
                ? span.ToString(@"d\.hh\:mm\:ss")
                : DateTime.MinValue.Add(span).ToString(string.IsNullOrWhiteSpace(timer.Format) ? "HH:mm:ss" : timer.Format);

            void UpdateOverlay()
            {
                if (timer.Type == "Clock")
                {
                    text.Text = DateTime.Now.ToString(string.IsNullOrWhiteSpace(timer.Format) ? "HH:mm:ss" : timer.Format);
                }
                else if (timer.Type == "Stopwatch")
                {
                    // The stopwatch counts from this show, so every reshow restarts it at zero.
                    text.Text = Format(DateTime.Now - startTime);
                }
                else if (timer.Type == "Countdown")
                {
                    // The countdown stops at zero and doesn't go negative.
                    var left = countdownEnd.HasValue ? countdownEnd.Value - DateTime.Now : TimeSpan.Zero;
                    text.Text = Format(left > TimeSpan.Zero ? left : TimeSpan.Zero);
                }
            }
            UpdateOverlay();

            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick rewrites the text and signals a non-animated redraw.
            t.Tick += (_, _) => { UpdateOverlay(); Changed(false); };
            t.Start();
            _activeTimers[timer.Id] = t;

            _canvas.Children.Add(border);
            Changed(true);
            _activeElements[$"timer_{timer.Id}".GetHashCode()] = border;
            timer.IsActive = true;
            _logger.Info($"Timer mostrado: {timer.Name} ({timer.TypeDisplay})");
        }
        catch (Exception ex) { _logger.Error($"Error al mostrar timer: {timer.Name}", ex); }
    }

    public void HideTimer(TimerOverlay timer)
    {
        var key = $"timer_{timer.Id}".GetHashCode();
        if (_activeElements.TryGetValue(key, out var el))
        {
            _canvas?.Children.Remove(el);
            Changed(false);
            _activeElements.Remove(key);
        }
        // The ticker timer is stopped and forgotten, so the overlay stops updating.
        if (_activeTimers.TryGetValue(timer.Id, out var t)) { t.Stop(); _activeTimers.Remove(timer.Id); }
        timer.IsActive = false;
        _logger.Info($"Timer ocultado: {timer.Name}");
    }

    public void ToggleTimer(TimerOverlay timer)
    {
        if (timer.IsActive) HideTimer(timer); else ShowTimer(timer);
    }

    /// <summary>
    /// Sizes the logo after its image and scales it down to whatever space it may take, propor-
    /// tions intact. Stretching the image out isn't proportional.
    /// </summary>
    public static void ApplyLogo(Image img, LogoOverlay logo)
    {
        // NaN lets the image size itself; Uniform keeps its aspect inside the given edges.
        img.Width = logo.Width > 0 ? logo.Width : double.NaN;
        img.Height = logo.Height > 0 ? logo.Height : double.NaN;
        img.Stretch = Stretch.Uniform;  // nunca estirada
    }

    /// <summary>
    /// Sizes the lower third after its image and scales it down to whatever space it may take,
    /// proportions intact. Stretching the image out isn't proportional.
    /// </summary>
    public static void ApplyBanner(Image img, BannerOverlay banner)
    {
        img.Height = banner.Height > 0 ? banner.Height : double.NaN;
        img.Width = banner.Width > 0 ? banner.Width : double.NaN;
        img.Stretch = Stretch.Uniform;  // nunca estirada
    }

    /// <summary>
    /// Colors and styles a title window exactly as it goes on the air.
    /// </summary>
    public static void ApplyTitle(Border border, TextBlock text, CGText cg, string content)
    {
        border.Background = ParseBrush(cg.BackgroundColor);
        border.Padding = new Thickness(16, 8, 16, 8);
        border.HorizontalAlignment = HorizontalAlignment.Left;
        // With no width set the border sizes to its text, and wrapping applies only when a width
        // is set.
        border.Width = cg.Width > 0 ? cg.Width : double.NaN;
        text.Text = content;
        text.FontFamily = new FontFamily(cg.FontFamily);
        text.FontSize = cg.FontSize;
        text.FontWeight = cg.FontWeight == "Bold" ? FontWeights.Bold : FontWeights.Normal;
        text.Foreground = ParseBrush(cg.FontColor);
        text.TextWrapping = TextWrapping.Wrap;
        border.Child = text;
    }

    /// <summary>The title text exactly as it airs: the {clock}/{fecha} fields resolved.</summary>
    public static string TitleText(CGText cg) => ResolveTemplate(cg);

    /// <summary>
    /// Where the logo sits on the 1920x1080 program frame, for an image of the given size.
    /// </summary>
    public static Rect LogoBox(LogoOverlay logo, Size size)
    {
        // Mirrors ShowLogo's corner anchoring in frame coordinates. For example, BottomRight with
        // offsets 20/30 and a 200×100 image gives x = 1920 - 20 - 200 = 1700 and y = 1080 - 30 -
        // 100 = 950.
        var w = size.Width;
        var h = size.Height;
        var offX = logo.OffsetX;
        var offY = logo.OffsetY;
        return logo.Position switch
        {
            "TopLeft" => new Rect(offX, offY, w, h),
            "BottomLeft" => new Rect(offX, ScreenHeight - offY - h, w, h),
            "BottomRight" => new Rect(ScreenWidth - offX - w, ScreenHeight - offY - h, w, h),
            "Center" => new Rect((ScreenWidth - w) / 2 + offX, (ScreenHeight - h) / 2 + offY, w, h),
            _ /* TopRight */ => new Rect(ScreenWidth - offX - w, offY, w, h),
        };
    }

    /// <summary>
    /// Where the lower third sits on the 1920x1080 program frame, for an image of the given size.
    /// </summary>
    public static Rect BannerBox(BannerOverlay banner, Size size)
    {
        var w = size.Width;
        var h = size.Height;
        // The default is bottom centre. For example, 1200×150 pins at (360, 930) before the
        // offsets are added.
        var (x, y) = banner.Position switch
        {
            "Top" => ((ScreenWidth - w) / 2, 0.0),
            "Left" => (0.0, (ScreenHeight - h) / 2),
            "Right" => (ScreenWidth - w, (ScreenHeight - h) / 2),
            "Center" => ((ScreenWidth - w) / 2, (ScreenHeight - h) / 2),
            _ /* Bottom */ => ((ScreenWidth - w) / 2, ScreenHeight - h),
        };
        return new Rect(x + banner.OffsetX, y + banner.OffsetY, w, h);
    }

    /// <summary>
    /// Where the title window sits on the 1920x1080 program frame: its position plus the margins,
    /// exactly as the air pins it (LowerThird pins the window's bottom-left corner, Upper its top
    /// edge, Center its mid-point).
    /// </summary>
    public static Rect TitleBox(CGText cg, Size size)
    {
        var w = size.Width;
        var h = size.Height;
        // Center ignores the margins, and an unknown position sits at the origin, matching what
        // ShowCG does.
        return cg.Position switch
        {
            "LowerThird" => new Rect(cg.MarginLeft, ScreenHeight - cg.MarginBottom - h, w, h),
            "Upper" => new Rect(cg.MarginLeft, cg.MarginBottom, w, h),
            "Center" => new Rect((ScreenWidth - w) / 2, (ScreenHeight - h) / 2, w, h),
            _ => new Rect(0, 0, w, h),
        };
    }

    /// <summary>
    /// Reworks a logo's model to match the box the editor dropped it in: snapped to the quadrant
    /// the box sits in, offsets refitted there (Center just shifts).
    /// </summary>
    public static void PlaceLogo(LogoOverlay logo, Rect box)
    {
        // This is the Center formula of LogoBox solved for the offsets. For example, a 200-wide
        // box at X = 900 against (1920 - 200) / 2 = 860 gives an OffsetX of 40.
        if (logo.Position == "Center")
        {
            logo.OffsetX = (int)Math.Round(box.X - (ScreenWidth - box.Width) / 2);
            logo.OffsetY = (int)Math.Round(box.Y - (ScreenHeight - box.Height) / 2);
            return;
        }
        // The quadrant comes from the box centre. For example, a centre at (1500, 100) becomes
        // TopRight with OffsetX = 1920 - box.Right. Negative offsets are clamped to 0.
        var left = box.X + box.Width / 2 < ScreenWidth / 2;
        var top = box.Y + box.Height / 2 < ScreenHeight / 2;
        logo.Position = (top ? "Top" : "Bottom") + (left ? "Left" : "Right");
        logo.OffsetX = Math.Max(0, (int)Math.Round(left ? box.X : ScreenWidth - box.Right));
        logo.OffsetY = Math.Max(0, (int)Math.Round(top ? box.Y : ScreenHeight - box.Bottom));
    }

    /// <summary>
    /// Reworks a lower third's model to match the box the editor dropped it in: the position is
    /// kept and the offsets refitted against that position's own pin.
    /// </summary>
    public static void PlaceBanner(BannerOverlay banner, Rect box)
    {
        // The pin comes from a new overlay that carries only this position; the offsets become the
        // box's distance from that pin. For example, a Bottom pin at (360, 930) with the box at
        // (400, 900) gives offsets 40 and -30.
        var pin = BannerBox(new BannerOverlay { Position = banner.Position }, box.Size);
        banner.OffsetX = (int)Math.Round(box.X - pin.X);
        banner.OffsetY = (int)Math.Round(box.Y - pin.Y);
    }

    /// <summary>
    /// Reworks a title window's model to match the box the editor dropped it in: snapped to
    /// LowerThird/Upper by which half of the stage its center is on, margins refitted there.
    /// </summary>
    public static void PlaceTitle(CGText cg, Rect box)
    {
        // A centre at or below 540 means LowerThird. For example, Y = 900 with H = 100 gives
        // LowerThird and MarginBottom = 1080 - 1000 = 80.
        var lower = box.Y + box.Height / 2 >= ScreenHeight / 2;
        cg.Position = lower ? "LowerThird" : "Upper";
        cg.MarginLeft = Math.Max(0, (int)Math.Round(box.X));
        cg.MarginBottom = Math.Max(0, (int)Math.Round(lower ? ScreenHeight - box.Bottom : box.Y));
    }

    /// <summary>A template on air: its definition, its live texts, its auto-hide timer and, for
    /// vMix titles, the title's state.</summary>
    private sealed class LiveTemplate
    {
        public required TitleTemplate Template { get; init; }
        /// <summary>
        /// Empty for XAML titles, whose fields are written by ApplyValues.
        /// </summary>
        public required List<(TemplateElement element, TextBlock block)> Texts { get; init; }
        public DispatcherTimer? AutoHide { get; set; }
        /// <summary>
        /// UpdateTemplateClock reads this to decide whether the one-second clock runs.
        /// </summary>
        public bool HasClock { get; init; }
        public LiveXaml? Xaml { get; init; }
    }

}
