using System.IO;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Services;

/// <summary>
/// Gráficos en movimiento (logos, banners y fondos animados, clips con transparencia) sobre el
/// programa: cada uno es un clip con alfa del motor (<see cref="AlphaClipSource"/>, fuera de la
/// lista de entradas) dibujado como sprite en su caja del cuadro de 1920×1080.
/// </summary>
public sealed class AnimatedGraphics
{
    private const double FrameWidth = 1920, FrameHeight = 1080;

    /// <summary>Los formatos animados que aceptan los editores de gráficos.</summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".gif", ".apng", ".webm", ".mov" };

    private readonly MixEngine _engine;
    private readonly LoggingService _logger;
    private readonly Dictionary<string, Shown> _shown = new();
    private readonly object _sync = new();
    /// <summary>Raised on each Show, so equal z-indexes stack in the order they came up.</summary>
    private long _order;

    private sealed record Shown(AlphaClipSource Source, InputLayout Layout, float Opacity, int ZIndex, long Order);

    public AnimatedGraphics(MixEngine engine, LoggingService logger)
    {
        _engine = engine;
        _logger = logger;
    }

    /// <summary>True para un archivo de animación (no una imagen fija).</summary>
    public static bool Handles(string path) => Extensions.Contains(Path.GetExtension(path ?? ""));

    /// <summary>
    /// Pone el clip al aire con la etiqueta dada, reemplazando lo que la etiqueta mostraba.
    /// <paramref name="place"/> recibe el tamaño natural del clip y da su caja en el cuadro de
    /// 1920×1080. Sin <paramref name="loop"/>, al terminar el clip sale y se llama a
    /// <paramref name="onComplete"/> (desde otro hilo); también si no se puede reproducir.
    /// </summary>
    public void Show(string tag, string path, Func<int, int, (double X, double Y, double Width, double Height)> place,
        double opacity, bool loop, int zIndex = 0, Action? onComplete = null)
    {
        Hide(tag);
        var ffmpeg = _engine.FfmpegPath;
        var info = ffmpeg is null ? null : AlphaClipProbe.Probe(ffmpeg, path);
        if (info is null)
        {
            _logger.Warn($"Gráfico animado omitido, no se pudo abrir {Path.GetFileName(path)}"
                + (ffmpeg is null ? " (falta FFmpeg)" : ""));
            onComplete?.Invoke();
            return;
        }

        var (x, y, w, h) = place(info.Width, info.Height);
        var layout = new InputLayout
        {
            X = x / FrameWidth, Y = y / FrameHeight, Width = w / FrameWidth, Height = h / FrameHeight,
            Fit = LayoutFit.Stretch,
        };
        var definition = new InputDefinition { Kind = InputKind.Video, Name = tag, Source = path, Loop = loop, UseAlpha = true };
        var source = new AlphaClipSource(definition, _engine.Format, _engine.ClockUs, ffmpeg!, info);
        Shown shown;
        lock (_sync)
        {
            shown = new Shown(source, layout, (float)opacity, zIndex, ++_order);
            _shown[tag] = shown;
            Publish();
        }
        // Ended (a clip without loop ran out) or Error: it comes off air. This runs on the clip's
        // decoding thread, which disposing the source would wait on, so the rest goes to the pool.
        source.StateChanged += (_, _) =>
        {
            if (source.State is not (InputState.Ended or InputState.Error)) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (source.State == InputState.Error)
                    _logger.Warn($"Gráfico animado «{tag}» se detuvo: {source.LastError}");
                if (Remove(tag, shown)) onComplete?.Invoke();
            });
        };
        source.Start();
    }

    /// <summary>Quita el gráfico de esa etiqueta, si está.</summary>
    public void Hide(string tag)
    {
        Shown? shown;
        lock (_sync) _shown.TryGetValue(tag, out shown);
        if (shown != null) Remove(tag, shown);
    }

    /// <summary>Quita todos los gráficos animados.</summary>
    public void Clear()
    {
        List<Shown> all;
        lock (_sync)
        {
            all = _shown.Values.ToList();
            _shown.Clear();
            Publish();
        }
        foreach (var s in all) s.Source.Dispose();
    }

    /// <summary>False when the tag already shows something else (or nothing).</summary>
    private bool Remove(string tag, Shown shown)
    {
        lock (_sync)
        {
            if (!_shown.TryGetValue(tag, out var current) || !ReferenceEquals(current, shown)) return false;
            _shown.Remove(tag);
            Publish();
        }
        // The mixer has the new sprite list by now; a frame still drawing the old one finds the
        // clip disposed and skips it.
        shown.Source.Dispose();
        return true;
    }

    // Called under _sync.
    private void Publish()
    {
        var sprites = _shown.Values.OrderBy(s => s.ZIndex).ThenBy(s => s.Order)
            .Select(s => new OverlaySprite(s.Source, s.Layout, s.Opacity)).ToArray();
        _engine.Video.SetSprites(sprites.Length > 0 ? sprites : null);
    }
}
