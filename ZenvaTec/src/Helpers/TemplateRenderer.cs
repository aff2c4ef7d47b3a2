/*
 * Builds the 1920×1080 WPF Canvas of a title from a TitleTemplate. XAML templates go to
 * VmixTitle.BuildStatic; for the others, each element is turned into a drawable by BuildElement
 * and then sized, placed and skewed on the canvas in Z order. Text passes through Fill, which
 * swaps {key} placeholders for values. Colours come from ParseColor, which maps @ tokens to theme
 * colours, and Brush wraps them in frozen solid or gradient brushes. LoadImage keeps one shared,
 * locked cache of images by path.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Convierte un TitleTemplate en un Canvas dibujable. Todo el sistema de plantillas usa estas tres funciones:
/// el diseñador, el vista previa de reproducción (escalado al video) y la miniatura del selector. Coordenadas en píxeles 1920×1080,
/// la misma unidad que queda guardada en el JSON — ahí un número significa lo mismo en cualquier pantalla que lo renderice.</summary>
public static class TemplateRenderer
{
    /// <summary>
    /// Every X, Y, W and H of an element is read in this coordinate space, and VmixTitle falls back
    /// to these sizes as well.
    /// </summary>
    public const double Width = 1920, Height = 1080;

    public static Canvas Build(TitleTemplate t, IDictionary<string, string>? values, BrandTheme theme, IDictionary<string, string>? extra = null)
    {
        // Las plantillas creadas afuera (XAML de vMix) se dibujan con su propio código.
        if (t.IsXaml) return VmixTitle.BuildStatic(t, values);

        var c = new Canvas { Width = Width, Height = Height, IsHitTestVisible = false };
        // Later children draw on top, so a higher Z paints over a lower one; OrderBy is stable, so
        // elements with equal Z keep their list order.
        foreach (var e in t.Elements.OrderBy(e => e.Z))
        {
            var fe = BuildElement(e, t, values, theme, extra);
            if (fe is null) continue;
            // Sizes are kept at 1 or more: WPF rejects a negative Width, and a W of 0 or less
            // still yields a 1-pixel element.
            fe.Width = Math.Max(1, e.W);
            fe.Height = Math.Max(1, e.H);
            // An opacity outside the range is clamped, so 1.4 becomes 1 and -0.2 becomes 0.
            fe.Opacity = Math.Clamp(e.Opacity, 0, 1);
            // The drawn element carries its TemplateElement in Tag.
            fe.Tag = e;
            Canvas.SetLeft(fe, e.X);
            Canvas.SetTop(fe, e.Y);
            // El centro de la inclinación es el del elemento.
            if (e.Skew != 0) fe.RenderTransform = new SkewTransform(-e.Skew, 0, e.W / 2, e.H / 2);
            c.Children.Add(fe);
        }
        return c;
    }

    /// <summary>
    /// Optional lookup that Fill asks after values, extra and field defaults; a null result falls
    /// through to the clock keys.
    /// </summary>
    public static Func<string, string?>? Variables { get; set; }

    public static FrameworkElement? BuildElement(TemplateElement e, TitleTemplate t, IDictionary<string, string>? values, BrandTheme theme, IDictionary<string, string>? extra = null)
    {
        switch (e.Kind)
        {
            case "Rect":
                var r = new Border
                {
                    Background = Brush(e.Fill, e.Fill2, e.GradientAngle, theme),
                    CornerRadius = new CornerRadius(Math.Max(0, e.CornerRadius)),
                };
                // The thickness below is set even without a stroke colour; with no BorderBrush it
                // draws nothing.
                if (!string.IsNullOrEmpty(e.Stroke)) r.BorderBrush = Brush(e.Stroke, "", 0, theme);
                r.BorderThickness = new Thickness(Math.Max(0, e.StrokeWidth));
                return r;
            case "Image":
                // A non-blank value under ImageField wins; otherwise "@logo" means the theme logo
                // and any other ImagePath is used as is, for example ImageField "foto" with
                // values["foto"]="" falls back to ImagePath.
                string? path = !string.IsNullOrEmpty(e.ImageField) && values != null && values.TryGetValue(e.ImageField, out var iv) && !string.IsNullOrWhiteSpace(iv)
                    ? iv
                    : e.ImagePath == "@logo" ? theme.LogoPath : e.ImagePath;
                return new Image { Source = LoadImage(path), Stretch = Stretch.Uniform };
            case "Text":
                // Placeholders are filled before the upper-casing, so substituted values come out
                // upper-cased too.
                var text = Fill(e.Text, t, values, extra);
                if (e.UpperCase) text = text.ToUpper(CultureInfo.CurrentCulture);
                var tb = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily(string.IsNullOrWhiteSpace(e.FontFamily) ? theme.FontFamily : e.FontFamily),
                    FontSize = Math.Max(4, e.FontSize),
                    FontWeight = e.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = e.Italic ? FontStyles.Italic : FontStyles.Normal,
                    Foreground = Brush(e.Color, "", 0, theme),
                    TextAlignment = e.Align switch { "Center" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = e.VAlign switch { "Top" => VerticalAlignment.Top, "Bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Center },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // Sin ajuste el texto se parte en líneas; con ajuste un Viewbox lo encoge entero para que quepa en W×H.
                if (!e.ShrinkToFit)
                {
                    tb.TextWrapping = TextWrapping.Wrap;
                    var plain = new Grid();
                    plain.Children.Add(tb);
                    return plain;
                }
                // In the Viewbox the text keeps its natural size and DownOnly only shrinks it, so
                // short text is never enlarged to fill W×H.
                tb.HorizontalAlignment = e.Align switch { "Center" => HorizontalAlignment.Center, "Right" => HorizontalAlignment.Right, _ => HorizontalAlignment.Left };
                var vb = new Viewbox { Child = tb, StretchDirection = StretchDirection.DownOnly, Stretch = Stretch.Uniform, HorizontalAlignment = tb.HorizontalAlignment, VerticalAlignment = tb.VerticalAlignment };
                var host = new Grid();
                host.Children.Add(vb);
                return host;
            // Kinds other than Rect, Image and Text yield null, and Build skips them.
            default: return null;
        }
    }

    /// <summary>
    /// Lookup order for a key is values, extra, the template field's Default, Variables, then hora,
    /// hora_corta and fecha.
    /// </summary>
    public static string Fill(string text, TitleTemplate t, IDictionary<string, string>? values, IDictionary<string, string>? extra)
        => FieldRx.Replace(text ?? "", m =>
        {
            var key = m.Groups[1].Value;
            if (values is not null && values.TryGetValue(key, out var v)) return v;
            if (extra is not null && extra.TryGetValue(key, out v)) return v;
            var f = t.Fields.FirstOrDefault(f => f.Key == key);
            if (f is not null) return f.Default;
            if (Variables?.Invoke(key) is { } live) return live;
            var now = DateTime.Now;
            // "fecha" always uses es-PE, whatever the current culture; an unknown key leaves the
            // match untouched, so "{nombre}" stays as written.
            return key switch
            {
                "hora" => now.ToString("HH:mm:ss"),
                "hora_corta" => now.ToString("HH:mm"),
                "fecha" => now.ToString("dddd d 'de' MMMM", new CultureInfo("es-PE")),
                _ => m.Value,
            };
        });

    /// <summary>
    /// Only lowercase letters, digits and underscores count as a key, so "{Nombre}" is never
    /// replaced.
    /// </summary>
    private static readonly Regex FieldRx = new(@"\{([a-z_0-9]+)\}", RegexOptions.Compiled);

    public static Color ParseColor(string value, BrandTheme theme)
    {
        var v = value switch
        {
            "@primario" => theme.Primary,
            "@secundario" => theme.Secondary,
            "@acento" => theme.Accent,
            "@texto" => theme.Text,
            _ => value,
        };
        // A blank value becomes fully transparent; text that ColorConverter cannot parse also
        // gives Transparent instead of throwing.
        try { return (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(v) ? "#00000000" : v); }
        catch { return Colors.Transparent; }
    }

    /// <summary>Un solo color si <paramref name="fill2"/> está vacío (igual que antes de los gradientes);
    /// si no, un <see cref="LinearGradientBrush"/> a <paramref name="fill"/>→<paramref name="fill2"/> en el ángulo indicado.</summary>
    public static Brush Brush(string? fill, string? fill2, double angle, BrandTheme theme)
    {
        // A null fill goes through ParseColor's default arm and ends up transparent.
        var a = ParseColor(fill!, theme);
        if (string.IsNullOrWhiteSpace(fill2))
        {
            var s = new SolidColorBrush(a);
            s.Freeze();
            return s;
        }
        // Ángulo en grados sobre la pantalla: 0 = de izquierda a derecha, 90 = de arriba abajo.
        var ang = angle * Math.PI / 180;
        // Points are fractions of the element's box: angle 0 gives (0,0.5)→(1,0.5), and angle 90
        // gives dx 0, dy 0.5, so (0.5,0)→(0.5,1).
        var dx = Math.Cos(ang) / 2;
        var dy = Math.Sin(ang) / 2;
        var g = new LinearGradientBrush(a, ParseColor(fill2, theme), new System.Windows.Point(0.5 - dx, 0.5 - dy), new System.Windows.Point(0.5 + dx, 0.5 + dy));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Keys ignore case, so paths differing only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> ImageCache =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? LoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        lock (ImageCache)
        {
            // A path is loaded once; later calls get the stored result, including a null one.
            if (ImageCache.TryGetValue(path, out var hit)) return hit;
            var src = ZenvaTec.Helpers.SafeImage.Load(path, 0);
            ImageCache[path] = src;
            return src;
        }
    }
}
