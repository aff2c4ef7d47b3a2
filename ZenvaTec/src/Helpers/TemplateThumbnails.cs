using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Miniatura de cada plantilla. En los títulos XAML, si hay una foto lista se usa esa; si no, se dibuja con el mismo
/// renderer que el diseñador, a 1920×1080 y escalado a 320×180. Las miniaturas van a caché por plantilla+tema.</summary>
public static class TemplateThumbnails
{
    public const int Width = 320, Height = 180;

    private static readonly Dictionary<string, BitmapSource> Cache = new();

    public static BitmapSource Get(TitleTemplate t, BrandTheme theme, IDictionary<string, string>? extra)
    {
        // The key covers every theme property the renderer reads, so a theme change yields a new
        // thumbnail. Edits to the template itself keep the same Id and the same key. Clear drops
        // every entry.
        var key = $"{t.Id}|{theme.Primary}|{theme.Secondary}|{theme.Accent}|{theme.Text}|{theme.LogoPath}|{theme.FontFamily}";
        if (Cache.TryGetValue(key, out var cached)) return cached;

        // Only XAML titles use a ready-made picture file. When it is missing or unreadable they
        // fall back to rendering, like layout templates.
        var shot = t.IsXaml ? LoadFile(t.ThumbnailPath) : null;
        shot ??= Render(t, theme, extra);
        Cache[key] = shot;
        return shot;
    }

    /// <summary>Fondo gris degradado sobre el que se dibuja cada miniatura.</summary>
    public static Brush Backdrop { get; } = MakeBackdrop();

    private static BitmapSource? LoadFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        return ZenvaTec.Helpers.SafeImage.Load(path, Width);
    }

    private static BitmapSource Render(TitleTemplate t, BrandTheme theme, IDictionary<string, string>? extra)
    {
        // Rendered with null values, so text shows field defaults or the live clock. The Viewbox
        // then scales 1920×1080 down by 6 to 320×180.
        var inner = new Border { Width = TemplateRenderer.Width, Height = TemplateRenderer.Height, Background = Backdrop, Child = TemplateRenderer.Build(t, null, theme, extra) };
        var view = new Viewbox { Child = inner, Width = Width, Height = Height, Stretch = Stretch.Uniform };
        // The tree is never placed in a window, so layout must be forced here. Without it,
        // RenderTargetBitmap would draw nothing.
        view.Measure(new Size(Width, Height));
        view.Arrange(new Rect(0, 0, Width, Height));
        view.UpdateLayout();
        // At 96 DPI one layout unit equals one pixel, so 320×180 units fill the bitmap exactly.
        var bmp = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(view);
        bmp.Freeze();
        return bmp;
    }

    private static Brush MakeBackdrop()
    {
        var b = new LinearGradientBrush(Color.FromRgb(74, 74, 74), Color.FromRgb(46, 46, 46), 90);
        b.Freeze();
        return b;
    }

    public static void Clear() => Cache.Clear();
}
