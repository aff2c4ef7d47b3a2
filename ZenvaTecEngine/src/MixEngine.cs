using System.Linq;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Engine.Video;
using LibVLCSharp.Shared;

namespace ZenvaTec.Engine;

/// <summary>
/// Motor compositivo de producción en vivo.
/// Dueño de las entradas, del mezclador de video y del de audio. Un solo reloj, el del
/// <see cref="LibVLC"/>, manda sobre todo lo demás para que audio y video no deriven.
/// </summary>
public sealed class MixEngine : IDisposable
{
    public MixEngine(VideoFormat format, LibVLC? vlc = null)
    {
        Format = format;
        // Only when this engine created the LibVLC instance does it hook its log and dispose it.
        OwnsVlc = vlc is null;
        Vlc = vlc ?? new LibVLC(VlcOptions());
        if (OwnsVlc) HookVlcLog();
        // Vlc must exist before the mixers are built, because ClockUs reads Vlc.Clock.
        Video = new VideoMixer(format, ClockUs) { FindInput = Find };
        // The lambda reads _inputs on every call, so the audio mixer sees each new array after an
        // add, move or removal.
        Audio = new AudioMixer(
            ClockUs, () => _inputs, Video.ProgramWeight);
    }

    /// <summary>Avisos propios de VLC al registro del motor. Por defecto solo los errores; con
    /// ZENVATEC_VLC_AVISOS=1 también las advertencias. Un mismo mensaje se repite a lo sumo una
    /// vez cada 10 s.</summary>
    private void HookVlcLog()
    {
        bool avisos = Environment.GetEnvironmentVariable("ZENVATEC_VLC_AVISOS") == "1";
        string? last = null;
        long lastAt = 0;
        Vlc.Log += (_, e) =>
        {
            // LogLevel is ordered, so this keeps only errors, or warnings and errors when
            // ZENVATEC_VLC_AVISOS=1.
            if (e.Level < (avisos ? LogLevel.Warning : LogLevel.Error)) return;
            string text = "[VLC " + e.Module + "] " + e.Message;
            long now = Environment.TickCount64;
            // The lock keeps last and lastAt consistent when VLC logs from several threads. Only
            // back-to-back repeats are held back; any different message in between lets the text
            // through again.
            lock (this)
            {
                if (text == last && now - lastAt < 10_000) return;   // un mensaje repetido: uno por 10 s
                last = text;
                lastAt = now;
            }
            EngineLog.Warn(text);
        };
    }

    /// <summary>Opciones de LibVLC.</summary>
    private static string[] VlcOptions()
    {
        // Con ZENVATEC_VLC_AVISOS=1 se quita «--quiet» y se pide «--verbose=2» para ver los
        // avisos de VLC.
        var options = new List<string>
        {
            "--no-video-title-show",
            "--quiet",
            "--swscale-mode=0",                    // reescalado rápido (fast bilinear)
            "--audio-replay-gain-mode=none",       // sin ajuste de volumen por replaygain
        };
        if (Environment.GetEnvironmentVariable("ZENVATEC_VLC_AVISOS") == "1")
        {
            options.Remove("--quiet");
            options.Add("--verbose=2");
        }

        // Primer arranque: si falta el caché de plugins de VLC, se pide que se genere.
        try
        {
            // The cache path follows the process bitness, under libvlc next to the application.
            string platform = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            string plugins = System.IO.Path.Combine(
                AppContext.BaseDirectory, "libvlc", platform, "plugins", "plugins.dat");
            if (!System.IO.File.Exists(plugins))
            {
                options.Add("--reset-plugins-cache");
                EngineLog.Info("Generando el caché de módulos de VLC (solo esta vez)");
            }
        }
        catch
        {
            // Si no se puede comprobar, el arranque sigue igual.
        }

        return options.ToArray();
    }

    public VideoFormat Format { get; private set; }

    /// <summary>Resolución de trabajo: BGRA intermedio, salida y vistas. Se aplica al mezclador
    /// y a las entradas, y avisa por <see cref="FormatChanged"/>.</summary>
    public void SetFormat(VideoFormat format)
    {
        // Record equality: the same width, height and fps is a no-op and raises no FormatChanged.
        if (format == Format) return;
        var previous = Format;
        Format = format;
        // The mixer takes the new size before the inputs do.
        Video.SetFormat(format);
        foreach (var input in _inputs) input.ApplyFormat(format);
        EngineLog.Info($"Resolución de trabajo del motor: {previous} → {format}");
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? FormatChanged;

    public LibVLC Vlc { get; }

    /// <summary>Entrada → stream real, para las entradas que reproduce VLC. Las entradas
    /// <c>Ndi</c> no pasan por aquí: usan su propio receptor (<see cref="NdiInputSource"/>).</summary>
    public Func<InputDefinition, ResolvedStream>? ResolveStream { get; set; }

    /// <summary>Ruta de ffmpeg: sondeo del alfa de los clips y fuentes de cámara. Sin él, el clip
    /// va por la ruta ordinaria.</summary>
    public string? FfmpegPath { get; set; }

    /// <summary>Cliente ffmpeg y criterio del alfa → la fuente del clip con transparencia.</summary>
    private AlphaClipInfo? AlphaInfo(InputDefinition definition)
    {
        // ffmpeg runs only when the definition asks for alpha, a path is set and the source can
        // carry alpha. A clip found without alpha returns null and is played through VLC.
        if (!definition.UseAlpha || FfmpegPath is null || !AlphaClipProbe.CanHaveAlpha(definition.Source)) return null;
        var info = AlphaClipProbe.Probe(FfmpegPath, definition.Source);
        return info is { HasAlpha: true } ? info : null;
    }

    /// <summary>Lee el PNG de una imagen fija con su transparencia. <see langword="null"/> ->
    /// va como imagen ordinaria.</summary>
    private FrameBuffer? TransparentImage(InputDefinition definition)
    {
        if (ImageLoader is null) return null;
        if (!string.Equals(System.IO.Path.GetExtension(definition.Source), ".png", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            // Se lee en un cuadro de 3840×2160.
            var image = ImageLoader.LoadImage(definition.Source, 3840, 2160, out bool hasAlpha);
            // An image without alpha is freed here, and the input falls back to VLC.
            if (image is not null && !hasAlpha) { image.Dispose(); return null; }
            return image;
        }
        catch (Exception ex)
        {
            EngineLog.Warn($"No se pudo leer «{definition.Source}»: {ex.Message}");
            return null;
        }
    }

    /// <summary>Cargador de imágenes para los Set y las imágenes fijas con transparencia.</summary>
    public ISetImageLoader? ImageLoader { get; set; }

    private bool OwnsVlc { get; }

    public VideoMixer Video { get; }
    public AudioMixer Audio { get; }

    /// <summary>Instante actual en microsegundos del reloj del motor.</summary>
    public long ClockUs() => Vlc.Clock;

    // ----------------------------------------------------------------- Entradas

    private InputSource[] _inputs = System.Array.Empty<InputSource>();
    private readonly object _sync = new();

    /// <summary>Entradas en orden: es el orden de apilado y el de pintado.</summary>
    public IReadOnlyList<InputSource> Inputs => _inputs;

    public event EventHandler? InputsChanged;

    public void Start(string? audioDeviceId = null)
    {
        Video.Start();
        Audio.Start(audioDeviceId);
        EngineLog.Info($"Motor de mezcla iniciado ({Format})");
    }

    /// <summary>Agrega una entrada al final de la pila.</summary>
    public InputSource AddInput(InputDefinition definition, bool start = true)
    {
        // The Image and Video arms load or probe inside their when guards. If a guard yields null,
        // the default VLC arm takes the input. A loaded image is handed to StillImageSource.
        InputSource source = definition.Kind switch
        {
            InputKind.Color => new ColorInputSource(definition, Format, ClockUs),
            InputKind.Microphone => new AudioCaptureInput(definition, Format, ClockUs),
            InputKind.VirtualSet => new VirtualSetSource(definition, Format, ClockUs, Find, ImageLoader, Vlc),
            InputKind.WindowCapture => new WindowCaptureSource(definition, Format, ClockUs),
            // NDI fuera de VLC, con su propio receptor.
            InputKind.Ndi => new NdiInputSource(definition, Format, ClockUs, TallyOf),
            // Cámara: fuente propia, fuera de VLC.
            InputKind.Camera => new CameraSource(definition, Format, ClockUs, FfmpegPath),
            // Imagen fija con transparencia; si no se pudo leer así, va por VLC.
            InputKind.Image when TransparentImage(definition) is { } image => new StillImageSource(definition, image, Format, ClockUs),
            InputKind.Video when AlphaInfo(definition) is { } clip => new AlphaClipSource(definition, Format, ClockUs, FfmpegPath!, clip),
            _ => new VlcInputSource(Vlc, definition, Format, ResolveStream),
        };
        // Copy-on-write: the array is replaced, never changed in place. Readers that take no lock
        // see either the whole old array or the whole new one.
        lock (_sync) _inputs = System.Linq.Enumerable.Append(_inputs, source).ToArray();
        // The source is started only after it is in the stack.
        if (start) source.Start();
        EngineLog.Info($"Entrada agregada: «{definition.Name}» ({definition.Kind})");
        InputsChanged?.Invoke(this, EventArgs.Empty);
        return source;
    }

    /// <summary>Entrada AUX: se reproduce por VLC con su propia ruta de audio y se agrega al
    /// final de la pila.</summary>
    public VlcInputSource AddAux(InputDefinition definition, Audio.AuxTarget target, string? deviceId)
    {
        // These two assignments change the caller's definition object.
        definition.Kind = InputKind.Aux;
        definition.AudioFollowsVideo = false;
        var source = new VlcInputSource(Vlc, definition, Format, null);
        source.Aux = new Audio.AuxRoute(source, ClockUs, () => Audio.OutputDeviceId, () => Audio.Cue.DeviceId, () => Audio.IsRunning);
        source.Aux.SetTarget(target, deviceId);
        // AttachInput does not start the source.
        AttachInput(source);
        EngineLog.Info($"AUX agregado: «{definition.Name}»");
        return source;
    }

    /// <summary>Registra en la pila una fuente ya construida.</summary>
    public void AttachInput(InputSource input)
    {
        lock (_sync) _inputs = System.Linq.Enumerable.Append(_inputs, input).ToArray();
        InputsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveInput(InputSource input)
    {
        // The input leaves the array first, so the mixers and Find can no longer reach it while it
        // is torn down.
        lock (_sync) _inputs = _inputs.Where(i => !ReferenceEquals(i, input)).ToArray();

        // Si era programa o preview, se limpia antes de descartarla.
        if (ReferenceEquals(Video.Program, input)) Video.SetProgram(null);
        if (ReferenceEquals(Video.Preview, input)) Video.SetPreview(null);
        Video.ForgetInput(input);
        // The AUX route is disposed before the source it plays.
        input.Aux?.Dispose();

        input.Dispose();
        EngineLog.Info($"Entrada quitada: «{input.Name}»");
        InputsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Mueve una entrada en el orden de apilado (índice 0 = al fondo).</summary>
    public void MoveInput(InputSource input, int newIndex)
    {
        lock (_sync)
        {
            var list = System.Linq.Enumerable.ToList(_inputs);
            // An input not in the stack changes nothing and raises no event.
            if (!list.Remove(input)) return;
            // After Remove the list is one shorter. An index at or past the end puts the input on
            // top; a negative index sends it to the bottom.
            list.Insert(System.Math.Clamp(newIndex, 0, list.Count), input);
            _inputs = list.ToArray();
        }
        InputsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads the array without the lock. Returns null when no input has this id.
    /// </summary>
    public InputSource? Find(Guid id) => _inputs.FirstOrDefault(i => i.Id == id);

    /// <summary>Tally de una entrada: «Aire» si pesa en el programa o la muestra el programa o la
    /// transición en curso (directa, como capa o como caja de su Set); «Preview» si la muestra
    /// el preview.</summary>
    public (bool Aire, bool Preview) TallyOf(InputSource input) => (
        Video.ProgramWeight(input) > 0f || Shows(Video.Program, input) || Shows(Video.TransitionTarget, input),
        Shows(Video.Preview, input));

    /// <summary>Si <paramref name="scene"/> trae la fuente, directa, en una capa o en una caja de su Set.</summary>
    private static bool Shows(InputSource? scene, InputSource input)
    {
        if (scene is null) return false;
        if (ReferenceEquals(scene, input)) return true;
        var d = scene.Definition;
        // Only one level is checked: the scene itself, its own layers and its Set boxes, not
        // anything those refer to.
        foreach (var layer in d.Layers) if (layer.Input == input.Id) return true;
        foreach (var set in d.SetBoxes) if (set.Input == input.Id) return true;
        return false;
    }

    public void Dispose()
    {
        // The mixers stop before the inputs they read are disposed. VLC goes last because the VLC
        // inputs were built on it.
        Video.Dispose();
        Audio.Dispose();
        foreach (var input in _inputs)
        {
            input.Aux?.Dispose();
            input.Dispose();
        }
        _inputs = System.Array.Empty<InputSource>();
        if (OwnsVlc) Vlc.Dispose();
    }
}
