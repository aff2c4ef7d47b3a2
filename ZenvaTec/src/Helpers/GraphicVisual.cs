using ZenvaTec.Models;
using ZenvaTec.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ZenvaTec.Helpers;

/// <summary>
/// Construye, con la misma matemática que el render de la salida, los elementos
/// visuales del lienzo. Lo comparten el Gerente de gráficos y el editor de
/// plantillas: cada uno dimensiona su lienzo, lo demás es idéntico.
/// </summary>
public static class GraphicVisual
{
    /// <summary>
    /// Keyed by path, case-insensitively. An entry is reused only while the file's last-write time
    /// matches.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Modified, BitmapSource Image)> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static bool Supports(ScreenGraphic graphic) =>
        graphic is LogoOverlay or BannerOverlay or CGText or TemplateGraphic;

    /// <summary>Devuelve el elemento y su caja (en píxeles de salida), o null si la
    /// imagen del logo o la del banner no está disponible. <paramref name="reuse"/>
    /// recicla el elemento anterior si el gráfico no ha cambiado de aspecto, que
    /// es lo que evita el parpadeo del contador a cien actualizaciones por segundo.</summary>
    public static FrameworkElement? Build(ScreenGraphic graphic, FrameworkElement? reuse, out Rect box)
    {
        // A reuse element of the wrong type is ignored and a new one is created.
        box = Rect.Empty;
        switch (graphic)
        {
            case LogoOverlay logo:
            {
                var image = reuse as Image ?? new Image();
                var bitmap = Load(logo.FilePath);
                // When the image is missing, null is returned and the reuse element is left as it
                // was.
                if (bitmap == null) return null;
                image.Source = bitmap;
                GraphicsService.ApplyLogo(image, logo);
                image.Opacity = logo.Opacity;
                image.SetValue(Panel.ZIndexProperty, logo.ZIndex);
                // Measured after all settings are applied, because the box is derived from the
                // desired size.
                box = GraphicsService.LogoBox(logo, Measure(image));
                // Overlays must not take mouse input meant for the canvas beneath them.
                image.IsHitTestVisible = false;
                return image;
            }
            case BannerOverlay banner:
            {
                var image = reuse as Image ?? new Image();
                var bitmap = Load(banner.FilePath);
                if (bitmap == null) return null;
                image.Source = bitmap;
                GraphicsService.ApplyBanner(image, banner);
                image.Opacity = banner.Opacity;
                box = GraphicsService.BannerBox(banner, Measure(image));
                image.IsHitTestVisible = false;
                return image;
            }
            case CGText cg:
            {
                var border = reuse as Border ?? new Border();
                var text = border.Child as TextBlock ?? new TextBlock();
                GraphicsService.ApplyTitle(border, text, cg, GraphicsService.TitleText(cg));
                box = GraphicsService.TitleBox(cg, Measure(border));
                border.IsHitTestVisible = false;
                return border;
            }
            default:
                return null;
        }
    }

    private static Size Measure(FrameworkElement element)
    {
        // An unbounded size gives the element's natural size, not one limited by the canvas.
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return element.DesiredSize;
    }

    /// <summary>Decodifica una imagen con caché por ruta y fecha de modificación.</summary>
    public static BitmapSource? Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            // UTC avoids a false mismatch when local time shifts.
            var modified = File.GetLastWriteTimeUtc(path);
            if (Cache.TryGetValue(path, out var cached) && cached.Modified == modified) return cached.Image;
            var image = SafeImage.Load(path);
            if (image == null) return null;
            // The whole cache is cleared once it holds more than 16 entries, so it never exceeds
            // 17.
            if (Cache.Count > 16) Cache.Clear();
            Cache[path] = (modified, image);
            return image;
        }
        catch
        {
            return null;
        }
    }
}
