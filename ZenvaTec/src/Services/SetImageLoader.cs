using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Services;

/// <summary>
/// Lee para el motor las imágenes de los sets virtuales y las imágenes fijas con transparencia
/// (BGRA premultiplicado) y los mapas UV (cuatro canales de 16 bits), con los decodificadores de
/// WPF. Lo que no se puede leer se avisa y vuelve null.
/// </summary>
public sealed class SetImageLoader : ISetImageLoader
{
    private readonly Action<string> _warn;

    public SetImageLoader(Action<string> warn) => _warn = warn;

    public FrameBuffer LoadImage(string path, int maxWidth, int maxHeight, out bool hasAlpha)
    {
        hasAlpha = false;
        try
        {
            var frame = Decode(path);
            hasAlpha = HasAlpha(frame);
            BitmapSource image = new FormatConvertedBitmap(Fit(frame, maxWidth, maxHeight), PixelFormats.Pbgra32, null, 0);
            var buffer = new FrameBuffer(image.PixelWidth, image.PixelHeight);
            image.CopyPixels(Int32Rect.Empty, buffer.Data, buffer.Bytes, buffer.Stride);
            return buffer;
        }
        catch (Exception ex)
        {
            _warn($"No se pudo leer la imagen «{Path.GetFileName(path)}»: {ex.Message}");
            return null!;
        }
    }

    public UvMap LoadUvMap(string path, int maxWidth, int maxHeight)
    {
        try
        {
            var frame = new FormatConvertedBitmap(Decode(path), PixelFormats.Rgba64, null, 0);
            int w = frame.PixelWidth, h = frame.PixelHeight;
            var rgba = new ushort[w * h * 4];
            frame.CopyPixels(rgba, w * 8, 0);
            // Coordinates must not be blended with their neighbours, so a larger map is shrunk by
            // taking the nearest pixel.
            double scale = Math.Min(1, Math.Min(maxWidth / (double)w, maxHeight / (double)h));
            if (scale >= 1) return new UvMap(w, h, rgba);
            int sw = Math.Max(1, (int)(w * scale)), sh = Math.Max(1, (int)(h * scale));
            var small = new ushort[sw * sh * 4];
            for (int y = 0; y < sh; y++)
            {
                int from = Math.Min(h - 1, (int)((y + 0.5) / scale)) * w;
                for (int x = 0; x < sw; x++)
                    Array.Copy(rgba, (from + Math.Min(w - 1, (int)((x + 0.5) / scale))) * 4, small, (y * sw + x) * 4, 4);
            }
            return new UvMap(sw, sh, small);
        }
        catch (Exception ex)
        {
            _warn($"No se pudo leer el mapa UV «{Path.GetFileName(path)}»: {ex.Message}");
            return null!;
        }
    }

    private static BitmapSource Decode(string path)
    {
        // Read whole into memory, so the file is not left open.
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>Scaled down with its proportions to fit maxWidth×maxHeight; never enlarged.</summary>
    private static BitmapSource Fit(BitmapSource frame, int maxWidth, int maxHeight)
    {
        double scale = Math.Min(maxWidth / (double)frame.PixelWidth, maxHeight / (double)frame.PixelHeight);
        return scale >= 1 ? frame : new TransformedBitmap(frame, new ScaleTransform(scale, scale));
    }

    private static bool HasAlpha(BitmapSource frame)
    {
        var f = frame.Format;
        if (f == PixelFormats.Bgra32 || f == PixelFormats.Pbgra32 || f == PixelFormats.Rgba64
            || f == PixelFormats.Prgba64 || f == PixelFormats.Rgba128Float || f == PixelFormats.Prgba128Float)
            return true;
        // A paletted PNG keeps its transparency in the palette.
        return frame.Palette?.Colors.Any(c => c.A < 255) == true;
    }
}
