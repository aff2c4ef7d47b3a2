/*
 * Composes each output frame on the GPU and copies only the results that are wanted back to system
 * memory. Render draws the program into a full-size BGRA target, with an optional transition,
 * overlays and fade to black. From that target it derives a Y plane and a UV plane packed into one
 * NV12 buffer, a scaled monitor image, the full image, a preview at monitor size and small
 * per-input thumbnails, and reads each back only when its output wants it. Per-input GPU sources,
 * UV-map textures and thumbnail targets are created on first use, stamped with the frame's tick
 * and dropped after five seconds unused. SetFormat rebuilds every size-dependent target and
 * empties all caches.
 */
using ZenvaTec.Engine.Inputs;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ZenvaTec.Engine.Video.Gpu;

/// <summary>
/// Mezclador por placa: arma el programa y la vista previa en la GPU y,
/// bajo demanda, lee el programa a la RAM de sistema: NV12 para el bus
/// de video y BGRA reducido para el monitor.
/// </summary>
sealed class GpuComposer : IComposer
{
    // La imagen del monitor basta para ver: no se lee la señal completa.
    private const int MonitorMaxWidth = 960;

    // Para la inspección: suficiente para distinguir una portada.
    private const int ThumbWidth = 384;
    private const int ThumbHeight = 216;

    /// <summary>
    /// Owned by the composer: Dispose disposes it after releasing every resource created on it.
    /// </summary>
    private readonly GpuDevice _gpu;
    /// <summary>
    /// One upload texture set per input instance, created on its first draw and removed by
    /// ForgetUnused.
    /// </summary>
    private readonly Dictionary<InputSource, GpuSource> _sources = [];

    /// <summary>
    /// Keyed by the map object, so a map seen again reuses its texture until it goes unused for
    /// five seconds.
    /// </summary>
    private readonly Dictionary<UvMap, UvTextureEntry> _uvMaps = [];
    private VideoFormat _format;

    /// <summary>
    /// The null! placeholders hold only until the constructor calls Allocate, which replaces every
    /// size-dependent target.
    /// </summary>
    private GpuTarget _program = null!;
    private GpuTarget _scene = null!;
    private GpuTarget _y = null!;   // un canal: el luma
    /// <summary>
    /// Half width and half height with two bytes per texel, so for even widths a row has as many
    /// bytes as a luma row: 1920 wide gives 960 texels of 2 bytes, 1920 bytes.
    /// </summary>
    private GpuTarget _uv = null!;
    private GpuTarget _monitor = null!;
    private GpuTarget _preview = null!;
    private ID3D11Texture2D _overlay = null!;
    private ID3D11ShaderResourceView _overlayView = null!;
    /// <summary>
    /// -1 means nothing has been uploaded yet, so the next overlay is uploaded whatever its
    /// version.
    /// </summary>
    private long _overlayVersion = -1;
    /// <summary>
    /// Rows of the overlay that last had content; -1 for both means it was empty and nothing is
    /// drawn.
    /// </summary>
    private int _overlayFirst = -1;
    private int _overlayLast = -1;
    /// <summary>
    /// Counts Render calls and drives the every-third-frame thumbnail refresh.
    /// </summary>
    private long _frameIndex;
    private readonly Dictionary<InputSource, GpuTarget> _thumbs = [];
    /// <summary>
    /// Reused NV12 destination: the luma plane followed by interleaved chroma, sized by
    /// BgraToNv12.Bytes for the current format.
    /// </summary>
    private byte[] _nv12 = [];
    /// <summary>
    /// Scratch list for BuildScene, cleared on each DrawScene call instead of being reallocated.
    /// </summary>
    private readonly List<SceneLayer> _layers = [];

    public GpuComposer(GpuDevice gpu, VideoFormat format)
    {
        _gpu = gpu;
        Allocate(format);
    }

    public string Name => "placa de video (" + _gpu.AdapterName + ")";

    public VideoFormat MonitorFormat { get; private set; }

    /// <summary>La medida del monitor: la señal reducida hasta un ancho fijo.</summary>
    public static VideoFormat MonitorSize(VideoFormat format)
    {
        if (format.Width <= MonitorMaxWidth)
        {
            return format;
        }
        // Scales the height in the same proportion and clears its low bit to keep it even:
        // 1920x1080 gives 1080*960/1920 = 540, and 1366x768 gives 539.7, rounded to 540.
        int height = (int)Math.Round(format.Height * MonitorMaxWidth / (double)format.Width) & ~1;
        return format with
        {
            Width = MonitorMaxWidth,
            Height = height,
        };
    }

    public void SetFormat(VideoFormat format)
    {
        // An identical format keeps every resource. Any change releases all targets and caches,
        // because their sizes depend on the format.
        if (format == _format)
        {
            return;
        }
        Release();
        Allocate(format);
    }

    private void Allocate(VideoFormat format)
    {
        _format = format;
        MonitorFormat = MonitorSize(format);
        // _scene is the only target that cannot be read back; it only feeds the transition blend.
        _program = new GpuTarget(_gpu, Format.B8G8R8A8_UNorm, format.Width, format.Height, 4, readable: true);
        _scene = new GpuTarget(_gpu, Format.B8G8R8A8_UNorm, format.Width, format.Height, 4, readable: false);
        _y = new GpuTarget(_gpu, Format.R8_UNorm, format.Width, format.Height, 1, readable: true);
        _uv = new GpuTarget(_gpu, Format.R8G8_UNorm, format.Width / 2, format.Height / 2, 2, readable: true);
        _monitor = new GpuTarget(_gpu, Format.B8G8R8A8_UNorm, MonitorFormat.Width, MonitorFormat.Height, 4, readable: true);
        _preview = new GpuTarget(_gpu, Format.B8G8R8A8_UNorm, MonitorFormat.Width, MonitorFormat.Height, 4, readable: true);
        _nv12 = new byte[BgraToNv12.Bytes(format.Width, format.Height)];

        // The overlay is a shader-readable texture that DrawOverlay fills through
        // UpdateSubresource, not a render target.
        _overlay = _gpu.Device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)format.Width, (uint)format.Height, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None));
        _overlayView = _gpu.Device.CreateShaderResourceView(_overlay);
        // The new texture holds none of the previous overlay, so the version and the row range are
        // reset to force the next upload.
        _overlayVersion = -1;
        _overlayFirst = _overlayLast = -1;
    }

    /// <summary>
    /// Comprueba que la ruta de dibujo funciona y pinta lo correcto: dibuja
    /// una imagen NV12 conocida por la GPU, la vuelve a leer y la compara
    /// con la conversión hecha en CPU.
    /// </summary>
    public static unsafe string? Verify(GpuDevice gpu)
    {
        // Returns null when the GPU result matches the CPU conversion and a message otherwise;
        // exceptions are turned into messages too.
        const int w = 64, h = 36;
        try
        {
            // Un degradado de luma con un color fijo en la crominancia.
            var plane = new byte[w * h * 3 / 2];
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    // Luma runs from 16 at column 0 to 16 + 63*219/63 = 235 at column 63.
                    plane[row * w + col] = (byte)(16 + col * 219 / (w - 1));
                }
            }
            // The second half holds two values per pair, the interleaved layout of NV12's chroma
            // plane.
            for (int i = w * h; i < plane.Length; i += 2)
            {
                plane[i] = 90;
                plane[i + 1] = 200;
            }

            using var expected = new FrameBuffer(w, h);
            using var source = new GpuSource(gpu);
            using var target = new GpuTarget(gpu, Format.B8G8R8A8_UNorm, w, h, 4, readable: true);
            int worst = 0;

            fixed (byte* p = plane)
            {
                // While the array is pinned, the CPU converter builds the reference BGRA frame
                // from the same bytes that are uploaded.
                new Nv12Converter().Convert(p, p + w * h, w, w, h, expected);
                source.UploadNv12(1, (nint)p, (nint)(p + w * h), w, w, h);
            }

            target.Bind();
            gpu.Clear(target.View);
            // The matrix is picked from the height, as DrawImage does.
            gpu.Draw(GpuDevice.Shader.Nv12, GpuDevice.Blend.Opaque, RectF.Full, RectF.Full,
                source.View0, source.View1, 1, ColorMatrix.For(h), default, 0, 16f / 9f, null, default, false);
            // Clears both input slots so the source textures are not left bound to the context
            // once the using block disposes them.
            gpu.Context.PSSetShaderResource(0, null);
            gpu.Context.PSSetShaderResource(1, null);

            // Whatever this first Readback delivers is discarded; only the second call's data and
            // return value decide the outcome.
            target.Readback((_, _) => { }, true);
            if (!target.Readback((data, pitch) =>
            {
                byte* expectedData = (byte*)expected.Data;
                for (int row = 0; row < h; row++)
                {
                    for (int col = 0; col < w * 4; col++)
                    {
                        // Alpha bytes are skipped and only B, G and R are compared. The GPU rows
                        // are addressed by pitch, the packed reference by w*4 bytes per row.
                        if (col % 4 == 3)
                        {
                            continue;
                        }
                        worst = Math.Max(worst, Math.Abs(data[row * pitch + col] - expectedData[row * w * 4 + col]));
                    }
                }
            }, true))
            {
                return "la placa no devolvió la imagen de prueba";
            }
            // Passes when no colour channel differs by more than 6 levels.
            return worst <= 6 ? null
                : $"la placa dibujó colores distintos de los esperados (diferencia {worst})";
        }
        catch (Exception e)
        {
            return "la prueba de la placa falló: " + e.Message;
        }
    }

    public unsafe void Render(in ComposeJob job, MixerOutputs outputs)
    {
        long tick = Environment.TickCount64;
        // Copied to a local because the lambdas below cannot capture a member of an in parameter.
        long timestamp = job.TimestampUs;
        _frameIndex++;

        // 1. El programa, en escala completa: la señal que se emite y se
        // graba, y de donde salen los fotogramas NV12 y el monitor. Con una
        // transición la escena a la que se va se arma aparte, porque el
        // fundido necesita las dos imágenes a la vez y no se puede
        // escribir y leer la misma textura.
        if (job.To is not null)
        {
            // The destination scene goes to _scene first, so it can be sampled while the source
            // scene is drawn into _program.
            _scene.Bind();
            _gpu.Clear(_scene.View);
            DrawScene(job.To, job.Find, tick);

            _program.Bind();
            _gpu.Clear(_program.View);
            DrawScene(job.From, job.Find, tick);
            // Draws the destination over the source with opacity job.T, so 0 leaves only From
            // visible and 1 covers it fully with To.
            _gpu.Draw(
                GpuDevice.Shader.Image,
                GpuDevice.Blend.Alpha, RectF.Full, RectF.Full, _scene.Shader, null,
                job.T, default, default, 0, 16f / 9f);
        }
        else
        {
            _program.Bind();
            _gpu.Clear(_program.View);
            DrawScene(job.Program, job.Find, tick);
        }

        // Las imágenes sueltas van encima de la escena.
        OverlaySprite[]? channels = job.Channels;
        // Channel sprites are drawn before the other sprites, which therefore land above them;
        // each uses its own opacity.
        if (channels is not null)
        {
            foreach (OverlaySprite sprite in channels)
            {
                DrawImage(sprite.Source, sprite.Layout, tick, opacity: sprite.Opacity);
            }
        }
        OverlaySprite[]? sprites = job.Sprites;
        if (sprites is not null)
        {
            foreach (OverlaySprite sprite in sprites)
            {
                DrawImage(sprite.Source, sprite.Layout, tick, opacity: sprite.Opacity);
            }
        }

        OverlayFrame? overlay = job.Overlay;
        if (overlay is not null)
        {
            DrawOverlay(overlay);
        }
        // A solid black quad with alpha job.Black fades the whole program; a value of 0 skips the
        // pass.
        if (job.Black > 0)
        {
            _gpu.Draw(GpuDevice.Shader.Solid, GpuDevice.Blend.Alpha, RectF.Full, RectF.Full,
                null, null, 1, default, new System.Numerics.Vector4(0, 0, 0, job.Black), 0, 16f / 9f);
        }

        // 2. Los dos planos de salida: una pasada cada uno escribe su
        // plano directamente, sin un paso de empaquetado entre medio.
        if (outputs.WantsNv12)
        {
            // Both passes sample the finished program: Y is written at full size, UV at half size
            // in each direction.
            _y.Bind();
            _gpu.Draw(GpuDevice.Shader.ToY, GpuDevice.Blend.Opaque, RectF.Full, RectF.Full,
                _program.Shader, null, 1, default, default, 0, 16f / 9f);
            _uv.Bind();
            _gpu.Draw(GpuDevice.Shader.ToUV, GpuDevice.Blend.Opaque, RectF.Full, RectF.Full,
                _program.Shader, null, 1, default, default, 0, 16f / 9f);

            // Clears shader slots 0 to 2 so the program texture is no longer bound as an input
            // when it is next bound as a render target; Direct3D 11 does not allow one resource as
            // input and output at once.
            UnbindShaderInputs();
            ReadNv12(outputs, job.TimestampUs);
        }

        if (outputs.Monitor.Wanted)
        {
            // El monitor reducido: una sola pasada rebaja la señal al
            // tamaño del panel.
            _monitor.Bind();
            _gpu.Draw(GpuDevice.Shader.Image, GpuDevice.Blend.Opaque, RectF.Full, RectF.Full,
                _program.Shader, null, 1, default, default, 0, 16f / 9f);
            UnbindShaderInputs();
            // The second argument is true when this output was explicitly asked for or the outputs
            // are settling.
            _monitor.Readback((data, pitch) => outputs.Monitor.Publish(data, pitch, timestamp),
                outputs.Monitor.Asked || outputs.Settling);
        }
        else
        {
            // When the monitor isn't wanted, its target's readback state is reset.
            _monitor.Reset();
        }

        // 3. El programa a escala completa, leído a la RAM de sistema.
        if (outputs.Full.Wanted)
        {
            // Reads the program target itself; no extra pass is needed because it is already full
            // size.
            _program.Readback((data, pitch) => outputs.Full.Publish(data, pitch, timestamp),
                outputs.Full.Asked || outputs.Settling);
        }
        else
        {
            _program.Reset();
        }

        // 4. La vista previa, a la medida del monitor.
        if (outputs.Preview.Wanted && job.Preview is { } preview)
        {
            // Reached only when the preview is wanted and the job has one; it is drawn from
            // scratch at monitor size.
            _preview.Bind();
            _gpu.Clear(_preview.View);
            DrawScene(preview, job.Find, tick);
            UnbindShaderInputs();
            _preview.Readback((data, pitch) => outputs.Preview.Publish(data, pitch, timestamp),
                outputs.Preview.Asked || outputs.Settling);
        }
        else
        {
            _preview.Reset();
        }

        // Las miniaturas se renuevan cada tres cuadros, o en cada uno
        // mientras la salida se asienta.
        List<(InputSource Source, FrameSlot Slot)>? thumbnails = (_frameIndex % 3 == 0 || outputs.Settling)
            ? outputs.WantedThumbnails() : null;
        // Thumbnails are refreshed on frames 3, 6, 9 and so on, and on every frame while settling;
        // on other frames the list is null and the loop does nothing.
        foreach (var (input, slot) in thumbnails ?? [])
        {
            if (!_thumbs.TryGetValue(input, out GpuTarget? thumb))
            {
                // Thumbnail targets are created per input on first need and disposed only when
                // ForgetUnused drops that input.
                _thumbs[input] = thumb = new GpuTarget(_gpu, Format.B8G8R8A8_UNorm, ThumbWidth, ThumbHeight, 4, readable: true);
            }
            thumb.Bind();
            _gpu.Clear(thumb.View);
            DrawScene(input, job.Find, tick);
            UnbindShaderInputs();
            thumb.Readback((data, pitch) => slot.Publish(data, pitch, timestamp), true);
        }

        // Submits the queued passes before stale sources and maps are released.
        _gpu.Context.Flush();
        ForgetUnused(tick);
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Lo que una entrada aporta a la salida sobre los planos ya pintados
    /// — sin borrarlos: las capas de detrás, la escena y las de delante.
    /// </summary>
    private void DrawScene(InputSource input, Func<Guid, InputSource?> find, long ticks)
    {
        // A null input draws nothing.
        if (input is null)
        {
            return;
        }
        // The same layer list is walked twice: entries marked Behind go under the scene, the rest
        // go on top of it.
        List<InputLayer> over = input.Definition.Layers;
        foreach (InputLayer item in over)
        {
            if (!item.Behind)
            {
                continue;
            }
            InputSource? source = find(item.Input);
            // An entry that resolves to the input itself is skipped, so an input never draws
            // itself as one of its own layers.
            if (source is not null && !ReferenceEquals(source, input))
            {
                DrawImage(source, item.Layout, ticks);
            }
        }
        _layers.Clear();
        // When BuildScene fills the list, its layers replace the input's own image. Otherwise the
        // input's image is drawn only if it has an ImageLayout.
        if (input.BuildScene(_layers, find))
        {
            // La capa de la escena se pinta con su mapa — si lo tiene.
            foreach (SceneLayer layer in _layers)
            {
                DrawImage(layer.Source, layer.Layout, ticks, layer.Uv);
            }
        }
        else
        {
            InputLayout? layout = input.ImageLayout;
            if (layout is not null)
            {
                DrawImage(input, layout, ticks);
            }
        }
        foreach (InputLayer item in over)
        {
            if (item.Behind)
            {
                continue;
            }
            InputSource? source = find(item.Input);
            if (source is not null && !ReferenceEquals(source, input))
            {
                DrawImage(source, item.Layout, ticks);
            }
        }
    }

    private void DrawImage(InputSource input, InputLayout layout, long ticks, UvMap? uv = null, float opacity = 1)
    {
        // Inputs without video draw nothing and never get a GpuSource.
        if (!input.HasVideo)
        {
            return;
        }
        if (!_sources.TryGetValue(input, out GpuSource? source))
        {
            _sources[input] = source = new GpuSource(_gpu);
        }
        // Stamped before the upload, so a source that has no frame yet still stays cached.
        source.LastUsedTicks = ticks;
        input.UploadFrame(source);
        if (!source.HasFrame)
        {
            return;
        }

        // The program's aspect ratio, given to both Visible and Place.
        double ratio = _format.Width / (double)_format.Height;
        (double cropX0, double cropY0, double cropX1, double cropY1) =
            layout.Visible(source.Width / (double)source.Height, ratio);
        var crop = new RectF((float)cropX0, (float)cropY0, (float)cropX1, (float)cropY1);
        // A visible part smaller than 1% of the source in either direction is not drawn.
        if (crop.X1 - crop.X0 < 0.01f || crop.Y1 - crop.Y0 < 0.01f)
        {
            return;
        }
        // La proporción de lo que queda, no la de la fuente entera.
        double aspect = source.Width * (crop.X1 - crop.X0) / (source.Height * (crop.Y1 - crop.Y0));
        (double targetX0, double targetY0, double targetX1, double targetY1) =
            layout.Place(aspect, ratio);
        // Placed with the aspect of the cropped part, not of the whole source: a 1920x1080 source
        // cropped to its left half gives 1920*0.5/(1080*1), about 0.89.
        var at = new RectF((float)targetX0, (float)targetY0, (float)targetX1, (float)targetY1);
        // Chosen from the source height.
        var matrix = ColorMatrix.For(source.Height);

        if (uv is not null)
        {
            if (uv.IsEmpty)
            {
                return; // Ni una esquina en rango: no hay nada que ver.
            }
            (double u0, double v0, double u1, double v1) = uv.Bounds;
            // Narrows the target rectangle to the map's bounds: a target spanning x 0.2 to 0.8
            // with u0 = 0.25 and u1 = 0.75 becomes 0.35 to 0.65. pedazo carries the same bounds in
            // map coordinates, and crop is passed separately.
            var recorte = new RectF((float)(targetX0 + (targetX1 - targetX0) * u0), (float)(targetY0 + (targetY1 - targetY0) * v0),
                (float)(targetX0 + (targetX1 - targetX0) * u1), (float)(targetY0 + (targetY1 - targetY0) * v1));
            var pedazo = new RectF((float)u0, (float)v0, (float)u1, (float)v1);
            _gpu.Draw(source.IsNv12 ? GpuDevice.Shader.UvNv12 : GpuDevice.Shader.UvImage,
                GpuDevice.Blend.Premultiplied, recorte, pedazo, source.View0, source.View1,
                1, matrix, default, 0, 16f / 9f, UvTexture(uv, ticks), crop, input.HasAlpha && !source.IsNv12);
            return;
        }

        // The layout gives the rotation in degrees; the shader receives it in radians together
        // with the program aspect.
        float radians = (float)(layout.Rotation * Math.PI / 180.0);
        float programAspect = (float)ratio;
        // Opaque blending is used only at full opacity; anything below 1 is alpha-blended.
        GpuDevice.Blend blend = opacity < 1 ? GpuDevice.Blend.Alpha : GpuDevice.Blend.Opaque;
        if (source.IsNv12)
        {
            _gpu.Draw(GpuDevice.Shader.Nv12, blend, at, crop, source.View0, source.View1,
                opacity, matrix, default, radians, programAspect);
        }
        else if (input.HasAlpha)
        {
            // Images with alpha always use premultiplied blending, whatever their opacity.
            _gpu.Draw(GpuDevice.Shader.ImageAlpha, GpuDevice.Blend.Premultiplied, at, crop, source.View0, null,
                opacity, default, default, radians, programAspect);
        }
        else
        {
            _gpu.Draw(GpuDevice.Shader.Image, blend, at, crop, source.View0, null,
                opacity, default, default, radians, programAspect);
        }
    }

    /// <summary>
    /// La textura del mapa, creada y subida la primera vez que se usa y
    /// guardada hasta que nadie lo mira.
    /// </summary>
    private unsafe ID3D11ShaderResourceView UvTexture(UvMap map, long ticks)
    {
        // Keyed by the UvMap instance, so only the same map object reuses a texture.
        if (!_uvMaps.TryGetValue(map, out UvTextureEntry? entry))
        {
            fixed (ushort* data = map.Data)
            {
                // R16G16B16A16 holds the map's four ushorts per texel, so the row pitch is Width*8 bytes. The
                // texture is immutable, so the data is given at creation while map.Data is pinned.
                ID3D11Texture2D texture = _gpu.Device.CreateTexture2D(new Texture2DDescription(
                    Format.R16G16B16A16_UNorm, (uint)map.Width, (uint)map.Height, 1, 1,
                    BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None),
                    [new SubresourceData((nint)data, (uint)(map.Width * 8), 0)]);
                entry = new UvTextureEntry(texture, _gpu.Device.CreateShaderResourceView(texture));
            }
            _uvMaps[map] = entry;
        }
        // Stamped on every use, so ForgetUnused keeps the texture for as long as it is in use.
        entry.LastUsedTicks = ticks;
        return entry.View;
    }

    /// <summary>
    /// Pairs the immutable map texture with its view and last-use tick; Dispose releases the view
    /// before the texture.
    /// </summary>
    private sealed class UvTextureEntry : IDisposable
    {
        private readonly ID3D11Texture2D _texture;

        public UvTextureEntry(ID3D11Texture2D texture, ID3D11ShaderResourceView view)
        {
            _texture = texture;
            View = view;
        }

        public ID3D11ShaderResourceView View { get; }

        public long LastUsedTicks { get; set; }

        public void Dispose()
        {
            View.Dispose();
            _texture.Dispose();
        }
    }

    private void DrawOverlay(OverlayFrame overlay)
    {
        // Uploads only when the version changes; an unchanged version just redraws the texture
        // already on the GPU.
        if (overlay.Version != _overlayVersion)
        {
            // Solo la franja que cambió, junto con la que tenía contenido
            // antes, vuelve a la placa.
            int first = overlay.FirstRow;
            int last = overlay.LastRow;
            // Takes the union of the new and old content rows: old rows 100 to 200 and new rows
            // 150 to 300 upload rows 100 to 300. When first is -1, the range starts at the old
            // first row, so the old content is overwritten.
            int from = first < 0 ? _overlayFirst : _overlayFirst < 0 ? first : Math.Min(first, _overlayFirst);
            int to = Math.Max(last, _overlayLast);
            if (from >= 0 && to >= from)
            {
                FrameBuffer frame = overlay.Frame;
                // The bottom of the box is exclusive, hence to + 1; the source pointer starts at
                // row from of the CPU frame.
                var box = new Box(0, from, 0, frame.Width, to + 1, 1);
                _gpu.Context.UpdateSubresource(_overlay, 0, box, frame.Data + from * frame.Stride, (uint)frame.Stride, 0);
            }
            _overlayFirst = first;
            _overlayLast = last;
            _overlayVersion = overlay.Version;
        }
        // No content rows means no draw pass at all.
        if (_overlayFirst < 0)
        {
            return;
        }
        _gpu.Draw(GpuDevice.Shader.Overlay, GpuDevice.Blend.Premultiplied, RectF.Full, RectF.Full,
            _overlayView, null, 1, default, default, 0, 16f / 9f);
    }

    private unsafe void ReadNv12(MixerOutputs outputs, long timestampUs)
    {
        fixed (byte* data = _nv12)
        {
            byte* yPlane = data;
            // For 1920x1080 the chroma plane starts at byte 2,073,600 and holds 540 rows of 1920
            // bytes.
            byte* uvPlane = data + _format.Width * _format.Height;
            // Each plane is copied row by row, because the GPU row pitch can be larger than the
            // row width.
            bool a = _y.Readback((bytes, pitch) =>
            {
                for (int row = 0; row < _format.Height; row++)
                {
                    Buffer.MemoryCopy(
                        (void*)(bytes + row * pitch),
                        yPlane + row * _format.Width,
                        _format.Width, _format.Width);
                }
            }, true);
            bool b = _uv.Readback((bytes, pitch) =>
            {
                for (int row = 0; row < _format.Height / 2; row++)
                {
                    Buffer.MemoryCopy(
                        (void*)(bytes + row * pitch),
                        uvPlane + row * _format.Width,
                        _format.Width, _format.Width);
                }
            }, true);
            // Las dos lecturas tienen que estar completas: un plano sin el
            // otro es una imagen medio desfasada.
            if (a && b)
            {
                outputs.PublishNv12((nint)data, _format.Width, _format.Height, timestampUs);
            }
        }
    }

    private void UnbindShaderInputs()
    {
        _gpu.Context.PSSetShaderResource(0, null);
        _gpu.Context.PSSetShaderResource(1, null);
        _gpu.Context.PSSetShaderResource(2, null);
    }

    /// <summary>
    /// Entries unused for more than 5000 ms of TickCount64 are collected first and removed
    /// afterwards, because a dictionary can't be changed while it is enumerated.
    /// </summary>
    private void ForgetUnused(long ticks)
    {
        List<InputSource>? dropped = null;
        foreach ((InputSource source, GpuSource entry) in _sources)
        {
            if (ticks - entry.LastUsedTicks > 5_000)
            {
                (dropped ??= []).Add(source);
            }
        }
        List<UvMap>? droppedMaps = null;
        foreach ((UvMap map, UvTextureEntry entry) in _uvMaps)
        {
            if (ticks - entry.LastUsedTicks > 5_000)
            {
                (droppedMaps ??= []).Add(map);
            }
        }
        foreach (UvMap map in droppedMaps ?? [])
        {
            _uvMaps[map].Dispose();
            _uvMaps.Remove(map);
        }
        if (dropped is null)
        {
            return;
        }
        foreach (InputSource source in dropped)
        {
            _sources[source].Dispose();
            _sources.Remove(source);
            // A thumbnail target is dropped together with its input's source.
            if (_thumbs.Remove(source, out GpuTarget? thumb))
            {
                thumb.Dispose();
            }
        }
    }

    /// <summary>
    /// Disposes the output targets without nulling them; SetFormat's Allocate replaces them right
    /// after.
    /// </summary>
    private void Release()
    {
        foreach (GpuSource source in _sources.Values)
        {
            source.Dispose();
        }
        _sources.Clear();
        foreach (GpuTarget thumb in _thumbs.Values)
        {
            thumb.Dispose();
        }
        _thumbs.Clear();
        foreach (UvTextureEntry entry in _uvMaps.Values)
        {
            entry.Dispose();
        }
        _uvMaps.Clear();
        _program?.Dispose();
        _scene?.Dispose();
        _y?.Dispose();
        _uv?.Dispose();
        _monitor?.Dispose();
        _preview?.Dispose();
        _overlayView?.Dispose();
        _overlay?.Dispose();
        _overlayView = null!;
        _overlay = null!;
    }

    /// <summary>
    /// Also disposes the GpuDevice passed to the constructor.
    /// </summary>
    public void Dispose()
    {
        Release();
        _gpu.Dispose();
    }
}
