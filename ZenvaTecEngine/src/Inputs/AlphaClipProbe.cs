using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Averigua si un clip trae transparencia y con qué tamaño, cuadros por segundo y duración, leyendo lo que
/// FFmpeg cuenta del archivo (sin ffprobe: un <c>ffmpeg -i</c> sin salida deja la descripción en stderr).
/// </summary>
public static class AlphaClipProbe
{
    /// <summary>
    /// Containers whose codecs can carry alpha: QuickTime (ProRes 4444, PNG, QT RLE), WebM and Matroska
    /// (VP8/VP9 with alpha_mode), AVI (PNG, raw), and animated images.
    /// </summary>
    private static readonly HashSet<string> AlphaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mov", ".webm", ".mkv", ".avi", ".gif", ".png", ".apng", ".webp", ".nut",
    };

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    // The first video stream, e.g. "Stream #0:0[0x1]: Video: qtrle (rle  / 0x20656C72), argb(progressive), 64x48, ...".
    // The codec is the first word and the pixel format the first word after the first comma.
    private static readonly Regex VideoStream = new(@"Stream #\d+:\d+.*?: Video: (?<codec>\w+)[^,]*, (?<pix>\w+)(?<rest>.*)");
    // ", 64x48" — the comma keeps the codec tag's "0x20656C72" out.
    private static readonly Regex Size = new(@", (?<w>\d+)x(?<h>\d+)");
    private static readonly Regex Fps = new(@", (?<v>[\d.]+)(?<k>k?) fps");
    private static readonly Regex Tbr = new(@", (?<v>[\d.]+)(?<k>k?) tbr");
    private static readonly Regex Duration = new(@"Duration: (?<h>\d+):(?<m>\d\d):(?<s>\d\d(?:\.\d+)?)");
    // WebM/Matroska VP8/VP9 keep alpha in a side channel and mark the track with alpha_mode = 1.
    private static readonly Regex AlphaMode = new(@"alpha_mode\s*:\s*1\b");

    /// <summary>Cheap check by extension: could this container hold a clip with alpha?</summary>
    public static bool CanHaveAlpha(string path)
        => AlphaExtensions.Contains(Path.GetExtension(path ?? ""));

    /// <summary>
    /// Runs FFmpeg on the file and reads size, fps, duration and alpha. <see langword="null"/> when FFmpeg can't
    /// be started or finds no video stream (not a media file, audio only).
    /// </summary>
    public static AlphaClipInfo? Probe(string ffmpegPath, string path)
    {
        string stderr;
        try
        {
            using var probe = Process.Start(new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-hide_banner -nostdin -i \"{path}\"",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            });
            if (probe is null) return null;
            // Drained before waiting, so a full pipe can't hold FFmpeg open until the timeout.
            var text = probe.StandardError.ReadToEndAsync();
            if (!probe.WaitForExit(ProbeTimeout))
            {
                try { probe.Kill(); } catch { }
                EngineLog.Warn($"Sondeo del clip «{Path.GetFileName(path)}»: FFmpeg no respondió");
                return null;
            }
            stderr = text.Result;
        }
        catch (Exception ex)
        {
            EngineLog.Warn($"Sondeo del clip «{Path.GetFileName(path)}»: no se pudo abrir FFmpeg ({ex.Message})");
            return null;
        }

        var stream = VideoStream.Match(stderr);
        if (!stream.Success) return null;
        var rest = stream.Groups["rest"].Value;
        var size = Size.Match(rest);
        if (!size.Success) return null;
        int width = int.Parse(size.Groups["w"].Value, CultureInfo.InvariantCulture);
        int height = int.Parse(size.Groups["h"].Value, CultureInfo.InvariantCulture);
        if (width <= 0 || height <= 0) return null;

        // "25 fps" is the stream's rate; a still image or a stream without it only has "25 tbr". Neither: 25.
        double fps = Rate(Fps.Match(rest)) ?? Rate(Tbr.Match(rest)) ?? 25;

        double duration = 0;
        var d = Duration.Match(stderr);
        if (d.Success)
            duration = int.Parse(d.Groups["h"].Value, CultureInfo.InvariantCulture) * 3600
                     + int.Parse(d.Groups["m"].Value, CultureInfo.InvariantCulture) * 60
                     + double.Parse(d.Groups["s"].Value, CultureInfo.InvariantCulture);

        string codec = stream.Groups["codec"].Value;
        bool alpha = HasAlphaPlane(stream.Groups["pix"].Value);
        string? forced = null;
        // FFmpeg's native VP8/VP9 decoders drop the alpha side channel; libvpx keeps it.
        if (!alpha && AlphaMode.IsMatch(stderr) && codec is "vp8" or "vp9")
        {
            alpha = true;
            forced = codec == "vp9" ? "libvpx-vp9" : "libvpx";
        }

        return new AlphaClipInfo(width, height, fps, duration, alpha, forced);
    }

    private static double? Rate(Match m)
    {
        if (!m.Success || !double.TryParse(m.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        // "1k fps" is 1000.
        return m.Groups["k"].Value.Length > 0 ? v * 1000 : v;
    }

    /// <summary>Pixel formats with an alpha plane: yuva420p, rgba, bgra, argb, abgr, gbrap, ya8, rgba64le…</summary>
    private static bool HasAlphaPlane(string pix)
        => pix.StartsWith("yuva", StringComparison.Ordinal) || pix.StartsWith("gbrap", StringComparison.Ordinal)
        || pix.StartsWith("ya", StringComparison.Ordinal) || pix.StartsWith("rgba", StringComparison.Ordinal)
        || pix.StartsWith("bgra", StringComparison.Ordinal) || pix.StartsWith("argb", StringComparison.Ordinal)
        || pix.StartsWith("abgr", StringComparison.Ordinal);
}
