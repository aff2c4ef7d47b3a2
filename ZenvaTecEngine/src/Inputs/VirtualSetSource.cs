using ZenvaTec.Engine.Video;
using LibVLCSharp.Shared;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// La sala vista desde la cabina: no emite un video suyo, PINTA las cajas de su set con los
/// videos de otras entradas.
///
/// Cuando le cambian el contenido a una caja, la escena cambia sola en el frame siguiente
/// (<see cref="InputSource.BuildScene"/> se vuelve a leer en cada frame); por eso esto no hereda
/// de una fuente de video concreta.
/// </summary>
public sealed class VirtualSetSource : InputSource
{
    public VirtualSetSource(InputDefinition definition, VideoFormat format, Func<long> clockUs,
                            Func<Guid, InputSource> find, ISetImageLoader loader, LibVLC vlc)
        : base(definition, format, clockUs)
    {
        _find   = find;
        _loader = loader;
        _vlc    = vlc;
    }

    /// <summary>
    /// Armado con el que se pinta el frame vigente. `null` mientras carga.
    /// </summary>
    private volatile Built? _built;

    /// <summary>
    /// Sube con cada Start y con cada Stop. El cargador compara su número al terminar: si ya no
    /// coincide, el armado es viejo y no se publica.
    /// </summary>
    private int _generation;

    public VirtualSetConfig? Config => _built?.Config;

    /// <summary>Aproximaciones y faltantes anotados al cargar el set. Vacío: nada que decir.</summary>
    public IReadOnlyList<string> Notes => _built?.Notes ?? [];

    // El set no tiene audio propio; sus videos de adentro son sus propias entradas.
    public override bool HasAudio => false;

    public override void Start()
    {
        int generation;
        // The number is captured under the lock, so Load compares against exactly this Start.
        lock (_lifecycle) generation = ++_generation;
        LastError = null;
        State = InputState.Starting;
        // Stop descarta al que corre — que termina igual y lo encuentra viejo con su número.
        _ = Task.Run(() => Load(generation));
    }

    public override void Stop()
    {
        Built? built;
        lock (_lifecycle)
        {
            // Any Load still running now sees a different number and neither publishes nor reports
            // failure.
            _generation++;
            built = _built;
            _built = null;
        }
        Retire(built);

        lock (_paintSync)
        {
            _painter?.Dispose();
            _painter = null;
        }
        State = InputState.Stopped;
    }

    public override void Dispose() => Stop();

    protected override void OnFormatChanged()
    {
        // Fixed images and UV maps are sized to the format, so a running set reloads with the new
        // size.
        if (State is InputState.Live)
            Start();
    }

    private void Load(int generation)
    {
        Built? built = null;
        try
        {
            var config = VirtualSetConfig.Load(Definition.Source);

            var notes = config.Approximations().ToList();

            // El tope de la resolución de las capas fijas: el mayor zoom de las tomas del set.
            double maxZoom = Math.Max(1.0, config.Shots.Select(s => Math.Max(s.ZoomX, s.ZoomY)).DefaultIfEmpty(1).Max());

            var layers = new List<Layer>();
            built = new Built(config, [], notes);

            // Antes de CADA layer: si el desalojo llega mientras carga, se suelta lo que
            // alcanzó a abrir.
            foreach (var def in config.Layers)
            {
                // Start or Stop bumped the generation: this load is stale. Only the fixed layers
                // opened so far are released here; nothing was published.
                if (generation != Volatile.Read(ref _generation))
                {
                    foreach (var layer in layers) layer.Fixed?.Dispose();
                    return;
                }
                InputSource? fixedLayer = null;
                try
                {
                    fixedLayer = LoadFixed(config, def, maxZoom, notes);
                    layers.Add(new Layer(def, def.ToLayout(), fixedLayer, LoadUv(config, def, notes)));
                }
                catch
                {
                    fixedLayer?.Dispose();
                    foreach (var layer in layers) layer.Fixed?.Dispose();
                    throw;
                }
            }
            built = new Built(config, [.. layers], notes);

            lock (_lifecycle)
            {
                // Se comprueba y se publica dentro del MISMO candado.
                if (generation != _generation) return;
                (built, _built) = (_built, built);
                // Makes the next CameraAt look up `Definition.SetShot` again among the newly
                // loaded shots.
                _shotApplied = false;
            }
            State = InputState.Live;
            EngineLog.Info($"Set virtual «{Name}» listo: {layers.Count} capas, {config.Shots.Count} tomas"
                + (notes.Count > 0 ? " · " + string.Join(" · ", notes) : ""));
        }
        catch (Exception ex)
        {
            // Una carga abortada no marca fallo.
            if (generation != Volatile.Read(ref _generation)) return;
            Fail("No se pudo leer el set: " + ex.Message);
            EngineLog.Warn($"Set virtual «{Name}»: {ex.Message}");
        }
        finally { Retire(built); }
    }

    /// <summary>
    /// La capa fija como fuente aparte: un video en bucle o una imagen quieta.
    /// </summary>
    private InputSource? LoadFixed(VirtualSetConfig config, SetLayer def, double maxZoom, List<string> notes)
    {
        if (def.IsEmpty) return null;
        var path = config.PathOf(def.File);
        if (!File.Exists(path)) { notes.Add($"falta {def.File}"); return null; }

        if (def.IsVideo)
        {
            // Sin reproductor la capa no se ve: se deja dicho en las notas del set.
            if (_vlc is null) { notes.Add($"«{def.Name}» es un video y no hay reproductor"); return null; }

            var video = new VlcInputSource(_vlc, new InputDefinition
            {
                Name   = Name + " · " + def.Name,
                Kind   = InputKind.Video,
                Source = path,
                Loop   = true,
                Muted  = true,
            }, Format, null);
            video.Start();
            return video;
        }

        // Without a loader, the still image is left out without a note.
        if (_loader is null) return null;

        // Sized for the largest zoom so a zoomed shot stays sharp. For example, 1920 wide × ZoomX
        // 0.5 × maxZoom 2 gives 1920. The result is clamped to 16..3840 (and 16..2160 for height).
        int w = (int)Math.Clamp(Math.Ceiling(Format.Width  * Math.Abs(def.ZoomX) * maxZoom), 16, 3840);
        int h = (int)Math.Clamp(Math.Ceiling(Format.Height * Math.Abs(def.ZoomY) * maxZoom), 16, 2160);

        var img = _loader.LoadImage(path, w, h, out bool hasAlpha);
        if (img is null) { notes.Add($"no se pudo leer {def.File}"); return null; }

        return new StillImageSource(img, hasAlpha, Name + " · " + def.Name, Format, ClockUs);
    }

    /// <summary>
    /// El mapa UV de la capa, si lo tiene.
    /// </summary>
    private UvMap? LoadUv(VirtualSetConfig config, SetLayer def, List<string> notes)
    {
        // Without a loader, the layer is drawn with no UV map and is not hidden, because Hidden
        // only applies when a named map exists.
        if (def.UvMap is null || _loader is null) return null;

        var path = config.PathOf(def.UvMap);
        if (!File.Exists(path)) { notes.Add($"falta el mapa UV {def.UvMap}: «{def.Name}» no se dibuja"); return null; }

        var map = _loader.LoadUvMap(path, Format.Width, Format.Height);
        if (map is null) notes.Add($"no se pudo leer el mapa UV {def.UvMap}: «{def.Name}» no se dibuja");
        return map;
    }

    /// <summary>
    /// Las capas fijas de un armado retirado se sueltan a los tres segundos.
    /// </summary>
    private static void Retire(Built? built)
    {
        if (built == null) return;
        // BuildScene reads `_built` once per frame and keeps using that armado's fixed layers. The
        // delay lets a frame that caught the old armado finish before its sources are disposed.
        _ = Task.Delay(3000).ContinueWith(_ => built.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// Start, Stop y la carga corren en hilos distintos: la generación y el armado publicado se
    /// tocan bajo este candado.
    /// </summary>
    private readonly object _lifecycle = new();

    /// <summary>
    /// El painter lo usan el programa y Stop: sin candado, uno podía destruir el painter
    /// mientras el otro pintaba.
    /// </summary>
    private readonly object _paintSync = new();

    internal override bool BuildScene(
        List<ZenvaTec.Engine.Video.SceneLayer> into, Func<Guid, InputSource?> find)
    {
        var built = _built;
        // While it loads, the set contributes no layers but still reports success.
        if (built == null) return true;

        Camera cam = CameraAt(ClockUs());
        var programAspect = (double)Format.Width / Format.Height;
        // La escena lee `Definition.SetBoxes`: el contenido de cada caja.
        var boxes = Definition.SetBoxes;

        foreach (var layer in built.Layers)
        {
            if (layer.Hidden) continue;

            var layout = layer.Layout;
            InputSource? src = null;

            // Slots match by layer name, ignoring case. If several boxes share a slot, the first
            // one wins.
            var box = boxes.FirstOrDefault(b =>
                b.Slot.Equals(layer.Def.Name, StringComparison.OrdinalIgnoreCase));
            if (box != null && box.Input != Guid.Empty)
            {
                var input = find(box.Input);
                // A set is never painted inside a box, including itself.
                if (input != null && input.HasVideo && input is not VirtualSetSource)
                {
                    src = input;
                    // Hay mapa: da igual la relación de lo que se mira — no hay nada por encajar.
                    if (layer.Uv is null) layout = FitBox(layout, input, programAspect);
                }
            }

            // Sin contenido: la capa fija del archivo.
            src ??= layer.Fixed;
            if (src != null)
                into.Add(new ZenvaTec.Engine.Video.SceneLayer(src, cam.Apply(layout), layer.Uv));
        }
        return true;
    }

    /// <summary>
    /// Si lo que se ve de la fuente ya calza con la caja colocada, la caja queda como está; si no,
    /// se rellena el rectángulo colocado con `Fill`.
    /// </summary>
    private static InputLayout FitBox(InputLayout layout, InputSource input, double programAspect)
    {
        var (wi, hi) = input.SourceSize;
        // Without a known source size there is nothing to compare against, so the layout stays as
        // placed.
        if (wi <= 0 || hi <= 0) return layout;

        var (left, top, right, bottom) = layout.Visible((double)wi / hi, programAspect);
        var (X0, Y0, X1, Y1) = layout.Place(1.0, programAspect);

        // The placed box's aspect in pixels. For example, 0.5 × 0.5 of the program at 16:9 gives
        // 1.78. If what the source shows is within 3% of that, the layout is kept.
        var target = (X1 - X0) / (Y1 - Y0) * programAspect;
        var shown = wi * (right - left) / (hi * (bottom - top));
        if (Math.Abs(target / shown - 1.0) < 0.03)
            return layout;

        return new InputLayout { X = X0, Y = Y0, Width = X1 - X0, Height = Y1 - Y0,
                                 Fit = LayoutFit.Fill, Rotation = layout.Rotation };
    }

    public override bool TryCopyFrame(FrameBuffer dest)
    {
        lock (_paintSync)
        {
            // Stop disposes the painter; the next frame builds a new one.
            _painter ??= new ZenvaTec.Engine.Video.CpuScenePainter();
            _painter.Paint(this, dest, _find);
        }

        dest.TimestampUs = ClockUs();
        return true;
    }

    /// <summary>
    /// Los nombres de las tomas del set, para el operador.
    /// </summary>
    public IReadOnlyList<string> ShotNames => Config?.Shots.Select(s => s.Name).ToList() ?? [];

    public string? CurrentShot => Definition.SetShot;

    /// <summary>
    /// Mueve la cámara a la toma en `durationMs` milisegundos (0: corte).
    /// </summary>
    public bool GoToShot(string name, int durationMs)
    {
        var shot = Config?.Shots.FirstOrDefault(
            s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (shot == null) return false;

        lock (_cameraSync)
        {
            var now = ClockUs();
            // A new move starts from wherever the camera is now, even in the middle of another
            // move, so the picture never jumps.
            _from = CameraAtLocked(now);
            _to = Camera.Of(shot);
            _moveStartUs = now;
            // A negative duration is treated as 0, which is a cut.
            _moveDurationUs = Math.Max(0, durationMs) * 1000L;
            _shotApplied = true;
        }
        Definition.SetShot = shot.Name;
        EngineLog.Info($"Set virtual «{Name}»: toma «{shot.Name}»"
            + (durationMs > 0 ? $" ({durationMs} ms)" : ""));
        return true;
    }

    /// <summary>
    /// La cámara en este instante. Mientras no se aplicó ninguna toma, se toma la guardada en la
    /// definición (o la identidad si no hay).
    /// </summary>
    private Camera CameraAt(long nowUs)
    {
        lock (_cameraSync)
        {
            if (!_shotApplied)
            {
                var config = Config;
                if (config != null)
                {
                    var shot = config.Shots.FirstOrDefault(
                        s => s.Name.Equals(Definition.SetShot, StringComparison.OrdinalIgnoreCase));
                    _to = _from = shot != null ? Camera.Of(shot) : Camera.Identity;
                    _moveDurationUs = 0;
                    _shotApplied = true;
                }
            }
            return CameraAtLocked(nowUs);
        }
    }

    private Camera CameraAtLocked(long nowUs)
    {
        // A zero duration is a cut; once the move has ended, the target holds.
        if (_moveDurationUs <= 0 || nowUs >= _moveStartUs + _moveDurationUs) return _to;

        var t = Math.Clamp((double)(nowUs - _moveStartUs) / _moveDurationUs, 0, 1);
        // Suave al principio y al final.
        t = t * t * (3 - 2 * t);
        return Camera.Between(_from, _to, t);
    }

    /// Una capa del set, ya cargada.
    private sealed record Layer(SetLayer Def, InputLayout Layout, InputSource? Fixed, UvMap? Uv)
    {
        /// <summary>Tiene mapa UV pero no se pudo cargar: no se dibuja.</summary>
        public bool Hidden => Def.UvMap != null && Uv == null;
    }

    /// <summary>El set cargado: su configuración, sus capas y sus notas.</summary>
    private sealed class Built(VirtualSetConfig config,
                               Layer[] layers,
                               List<string> notes) : IDisposable
    {
        public VirtualSetConfig Config { get; } = config;
        public Layer[] Layers { get; } = layers;
        public List<string> Notes { get; } = notes;

        public void Dispose() { foreach (var l in Layers) l.Fixed?.Dispose(); }
    }

    /// <summary>
    /// La cámara: escala y corrimiento del encuadre aplicados encima de CADA caja.
    /// </summary>
    internal readonly record struct Camera(double ZoomX, double ZoomY, double PanX, double PanY)
    {
        /// <summary>Cámara nueva: el encuadre propio de la toma.</summary>
        public static Camera Of(SetShot shot) => new(shot.ZoomX, shot.ZoomY, shot.X, shot.Y);

        /// <summary>La cámara sin mover nada.</summary>
        public static readonly Camera Identity = new(1, 1, 0, 0);

        /// <summary>
        /// Zoom scales around the frame centre (0.5). For example, X 0.25 at ZoomX 2 becomes 0. Pan
        /// moves by half its value: PanX 1 shifts by 0.5. PanY is subtracted, so a positive PanY
        /// moves the boxes up.
        /// </summary>
        public InputLayout Apply(InputLayout l) =>
            this == Identity
                ? l
                : l with { X = 0.5 + (l.X - 0.5) * ZoomX + PanX / 2.0,
                            Y = 0.5 + (l.Y - 0.5) * ZoomY - PanY / 2.0,
                            Width = l.Width * ZoomX, Height = l.Height * ZoomY };

        /// <summary>
        /// Con t 0..1. El zoom entre ellas es geométrico (de x2 a x1 pasa por ~x1,41 en la mitad,
        /// y no por 1,5); el corrimiento es lineal.
        /// </summary>
        public static Camera Between(Camera a, Camera b, double t) => new(
            a.ZoomX * Math.Pow(b.ZoomX / a.ZoomX, t),
            a.ZoomY * Math.Pow(b.ZoomY / a.ZoomY, t),
            a.PanX + (b.PanX - a.PanX) * t,
            a.PanY + (b.PanY - a.PanY) * t);
    }

    private readonly Func<Guid, InputSource?> _find;
    private readonly ISetImageLoader _loader;
    private readonly LibVLC _vlc;

    /// <summary>
    /// Protege los movimientos de cámara: los escribe el operador y los lee el programa.
    /// </summary>
    private readonly object _cameraSync = new();
    private ZenvaTec.Engine.Video.CpuScenePainter? _painter;

    /// <summary>
    /// Los movimientos de cámara se interpolan, no se cortan: desde `_from` hacia `_to`,
    /// empezando en `_moveStartUs` y durando `_moveDurationUs`.
    /// </summary>
    private Camera _from = Camera.Identity;
    private Camera _to = Camera.Identity;
    private long _moveStartUs;
    private long _moveDurationUs;
    private bool _shotApplied;
}
