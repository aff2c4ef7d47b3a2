using System;
using System.Threading;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Inputs.Capture;
using ZenvaTec.Engine.Video;
using ZenvaTec.Engine.Video.Gpu;
using Buffer = System.Buffer;
using Vortice.Direct3D11;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Captura de ventana o de pantalla, con WGC o con duplicación del escritorio, y el sonido del proceso de
/// esa ventana por separado.
///
/// La imagen viaja por una textura COMPARTIDA entre devices, con un KeyedMutex por delante; si el device que
/// la lee no puede abrirla, se entrega una copia en memoria.
/// </summary>
public sealed partial class WindowCaptureSource : InputSource
{
    /// <summary>
    /// A definition without capture settings gets the defaults: a window target, 30 fps, client
    /// area only.
    /// </summary>
    public WindowCaptureSource(InputDefinition definition, VideoFormat format, Func<long> clockUs)
        : base(definition, format, clockUs) => _options = definition.Capture ?? new();

    public WindowCaptureOptions Options => _options;

    public string? Method { get; private set; }

    public string? AudioStatus { get; private set; }

    /// <summary>
    /// Si se puede captar el sonido del programa por separado.
    /// </summary>
    public static bool CanCaptureAppAudio => ProcessAudioCapture.IsSupported;

    public override bool HasAudio => _options.Audio != CaptureAudio.None;

    public override PlayPosition Position =>
        State == InputState.Live ? new(0, 0, IsLive: true) : PlayPosition.None;


    /// <summary>
    /// Tamaño mientras hay algo que mostrar: el del último cuadro capturado. Cerrado, el de la entrada.
    /// </summary>
    public override (int Width, int Height) SourceSize
    {
        get
        {
            lock (_sync)
                return _width > 0 && !_closed ? (_width, _height) : base.SourceSize;
        }
    }

    public override bool UploadFrame(IFrameUploader uploader)
    {
        Volatile.Write(ref _gpuWantedAt, Environment.TickCount64);
        nint HandleCopy;
        int W, H;
        long Id;
        lock (_sync)
        {
            if (_closed)
                return UploadBlack(uploader);
            HandleCopy = _sharedHandle;
            W = _width;
            H = _height;
            Id = _sequence;
        }

        // A handle the mixer already failed to open is not retried. A resize allocates a texture
        // with a new handle, and that one is tried again over the shared path.
        if (HandleCopy != 0L && HandleCopy != _failedHandle)
        {
            if (uploader.UploadShared(Id, HandleCopy, W, H))
                return true;

            // La placa del mezclador no abre la textura compartida: a partir de aquí la imagen va por el procesador.
            _failedHandle = HandleCopy;
            EngineLog.Warn($"Captura «{Name}»: la placa del mezclador no abre la textura compartida; se copia por el procesador");
        }

        // Marking the memory copy as wanted makes the capture thread start ReadBack. Until one has
        // finished, this path returns false.
        Volatile.Write(ref _cpuWantedAt, Environment.TickCount64);
        lock (_sync)
        {
            if (_cpuFrame is null || _cpuSequence < 0)
                return false;
            uploader.UploadBgra(_cpuSequence, _cpuFrame.Data, _cpuFrame.Stride, _cpuFrame.Width, _cpuFrame.Height);
            return true;
        }
    }

    private FrameBuffer? _black;

    private bool UploadBlack(IFrameUploader uploader)
    {
        // The black frame is 64 pixels wide, with a height that keeps the output's aspect, rounded
        // down to even and at least 2. For 1920x1080 the height is 64*1080/1920 = 36. For
        // 1280x1024 it is 51, rounded to 50.
        _black ??= new FrameBuffer(64, Math.Max(2, 64 * Format.Height / Format.Width & ~1));
        _black.Clear();
        // Sequence -2 cannot match a captured frame: those start at 1, and -1 means no memory copy
        // yet.
        uploader.UploadBgra(-2, _black.Data, _black.Stride, _black.Width, _black.Height);
        return true;
    }

    public override bool TryCopyFrame(FrameBuffer dest)
    {
        Volatile.Write(ref _cpuWantedAt, Environment.TickCount64);
        lock (_sync)
        {
            // Closed, the black frame is the intended picture, so the result is true. Open but
            // with no memory copy yet, the frame is cleared and the result is false.
            if (_closed || _cpuFrame is null || _cpuSequence < 0)
            {
                dest.Clear();
                dest.TimestampUs = ClockUs();
                return _closed;
            }

            FrameOps.ScaleCentered(_cpuFrame.Data, _cpuFrame.Width, _cpuFrame.Height, _cpuFrame.Stride, dest);
            dest.TimestampUs = ClockUs();
            return true;
        }
    }

    /// <summary>
    /// Un lector pide imagen: no hace falta copiarla si nadie la mira, pero un instante de margen evita
    /// dejar de hacerlo y volver a empezar a cada momento.
    /// </summary>
    private const long WantedMs = 1000;

    /// <summary>
    /// True for WantedMs (1000 ms) after the last request. TickCount64 does not wrap, so the
    /// subtraction stays valid.
    /// </summary>
    private bool Wanted(ref long at) => Environment.TickCount64 - Volatile.Read(ref at) < WantedMs;

    public override void Start()
    {
        if (_running)
            return;
        _running = true;
        State = InputState.Starting;
        StartReturn();
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = $"ZenvaTec captura «{Name}»",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    public override void Stop()
    {
        if (!_running && _thread is null)
            return;
        _running = false;
        _wake.Set();
        _thread?.Join(3000);
        _thread = null;
        StopReturn();
        // Marking the input closed and clearing the handle makes UploadFrame send black instead of
        // a texture the capture thread no longer feeds.
        lock (_sync)
        {
            _closed = true;
            _sharedHandle = 0;
        }

        State = InputState.Stopped;
    }

    public override void Dispose()
    {
        Stop();
        lock (_sync)
        {
            _cpuFrame?.Dispose();
            _cpuFrame = null;
        }

        _black?.Dispose();
        _black = null;
    }

    private readonly object _sync = new();
    private nint _sharedHandle;
    private int _width, _height;
    private long _sequence;
    private FrameBuffer? _cpuFrame;
    private long _gpuWantedAt;
    private long _cpuWantedAt;
    private nint _failedHandle;
    private const int SearchEveryMs = 2000;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ICaptureBackend? _backend;
    private nint _hwnd;
    private ProcessAudioCapture? _audio;
    private ID3D11Texture2D? _shared;
    private ID3D11Texture2D? _previousShared;
    private ID3D11Texture2D? _staging;
    private IDXGIKeyedMutex? _mutex;
    private int _texW, _texH;
    private long _written;
    private bool _everAttached;
    private readonly WindowCaptureOptions _options;
    private (int Left, int Top, int Right, int Bottom) _margins; // bordes del entorno para el último tamaño
    private int _marginForW = -1, _marginForH = -1;      // tamaño al que se pidieron
    private FrameBuffer? _cpuSpare;
    private nint _currentHandle;
    private long _cpuSequence = -1;
    private long _cpuSequenceWritten = -1; // último cuadro ya copiado a memoria
    private bool _closed = true;
    private readonly AutoResetEvent _wake = new(false);
    private int _audioPid = -1;
    private Thread? _thread;
    private MixMinusBus? _return;
    private volatile bool _running;
    private void StartReturn()
    {
        if (string.IsNullOrWhiteSpace(_options.ReturnDevice))
            return;
        var Bus = new MixMinusBus();
        string? Problem = Bus.Start(_options.ReturnDevice);
        // The bus is kept and published even when Start reports a problem, so the return exists
        // before its output device does.
        _return = Bus;
        MixMinus = Bus;
        if (Problem is not null)
            EngineLog.Warn($"Captura «{Name}»: devolución a la llamada sin salida todavía ({Problem})");
        else
            EngineLog.Info($"Captura «{Name}»: devolución a la llamada por «{Bus.DeviceName}» (el programa sin esta entrada)");
    }

    private void StopReturn()
    {
        MixMinus = null;
        _return?.Dispose();
        _return = null;
    }

    public AudioLevels TakeReturnLevels() => _return?.TakeLevels() ?? default;

    private void Attach()
    {
        nint Handle = 0, Monitor = 0;
        string? Held;
        if (_options.Target == CaptureTarget.Monitor)
        {
            CaptureMonitor? Panel = CaptureTargets.FindMonitor(_options);
            if (Panel is null)
            {
                ShowMissing("No se encuentra esa pantalla: conéctala o elige otra");
                return;
            }

            Monitor = Panel.Handle;
            Held = $"pantalla {Panel.Number} ({Panel.Width}x{Panel.Height})";
        }
        else
        {
            CaptureWindow? Found = CaptureTargets.FindWindow(_options);
            if (Found is null)
            {
                ShowMissing(_everAttached
                    ? "La ventana se cerró: elige otra"
                    : $"No se encuentra la ventana «{_options.WindowTitle}»: ábrela o elige otra");
                return;
            }

            Handle = Found.Handle;
            Held = $"ventana «{Found.Title}» ({Found.ProcessName})";
            // El sonido del proceso de la ventana elegida sale con esa ventana (si no se eligió otro sonido aparte).
            if (_options.Audio == CaptureAudio.Application && Found.ProcessId != _audioPid)
                StartAudio(Found.ProcessId, include: true);
        }
        _backend = OpenBackend(Handle, Monitor);
        _hwnd = Handle;
        // Clearing the cached size makes ClientMargins be asked again for the new window, even if
        // its first frame has the old size.
        _marginForW = _marginForH = -1;
        Method = _backend.Name;
        _everAttached = true;
        LastError = null;
        State = InputState.Live;
        EngineLog.Info($"Captura «{Name}»: {Held} por {Method}, hasta {_options.Fps} cuadros/s");
    }

    private ICaptureBackend OpenBackend(nint hwnd, nint hmonitor)
    {
        // Setting ZENVATEC_CAPTURA to "duplicacion" skips Windows.Graphics.Capture. An exception
        // from the duplication backend is not caught here.
        if (Environment.GetEnvironmentVariable("ZENVATEC_CAPTURA") != "duplicacion" && WgcInterop.IsSupported())
            try
            {
                return new WgcBackend(_device!, hwnd, hmonitor, _options.ShowCursor, _options.FollowResize);
            }
            catch (Exception Ex)
            {
                EngineLog.Warn($"Captura «{Name}»: Windows.Graphics.Capture falló ({Ex.Message}); se usa la duplicación del escritorio");
            }
        return new DuplicationBackend(_device!, hwnd, hmonitor);
    }

    private void ShowMissing(string message)
    {
        lock (_sync)
            _closed = true;
        // Repeating the same message raises no new state change.
        if (State == InputState.Error && LastError == message) return;
        // Ya en error con otro mensaje: se pasa por Starting para que el cambio se avise.
        bool WasError = State == InputState.Error;
        LastError = message;
        if (WasError) { StateChangedAgain(); return; }
        State = InputState.Error;
    }

    /// <summary>
    /// The state passes through Starting so that staying in Error still announces the new message.
    /// LastError is saved and put back around that step so the final Error carries it.
    /// </summary>
    private void StateChangedAgain()
    {
        string? Held = LastError;
        State = InputState.Starting;
        LastError = Held;
        State = InputState.Error;
    }

    private void Detach(string? message)
    {
        _backend?.Dispose();
        _backend = null;
        _hwnd = 0;
        lock (_sync)
        {
            _closed = true;
            _sharedHandle = 0;
        }

        // El sonido que se abrió con la ventana (sin otro elegido aparte) se para cuando ésta desaparece.
        if (_options.Audio == CaptureAudio.Application && _options.Target == CaptureTarget.Window && _audio is not null)
        {
            _audio.Dispose();
            _audio = null;
            _audioPid = -1;
        }
        // Only reports while running, so detaching during Stop does not leave the input in Error.
        if (message is not null && _running)
            ShowMissing(message);
    }

    private void StartAudio(int pid, bool include)
    {
        _audio?.Dispose();
        _audio = new ProcessAudioCapture(Audio, ClockUs);
        string? Problem = _audio.Start(pid, include);
        if (Problem is null)
        {
            _audioPid = pid;
            AudioStatus = include
                ? $"audio de {CaptureTargets.ProcessName(pid)}"
                : "todo el sistema menos ZenvaTec";
            EngineLog.Info($"Captura «{Name}»: {AudioStatus}");
        }
        else
        {
            _audio.Dispose();
            _audio = null;
            // Se recuerda el intento para no reintentarlo en cada una de las búsquedas.
            _audioPid = pid;
            AudioStatus = $"sin audio: {Problem}";
            EngineLog.Warn($"Captura «{Name}»: {AudioStatus}");
        }
    }

    private void Pump()
    {
        // ReleaseFrame runs after every successful acquire, even if the copy throws, so the
        // backend can hand out the next frame.
        if (_backend!.TryAcquire(out var Texture, out int X, out int Y, out int W, out int H))
        {
            try
            {
                CopyToShared(Texture, X, Y, W, H);
            }
            finally
            {
                _backend.ReleaseFrame();
            }
        }

        // Llevarse la imagen a memoria tiene coste: sólo si alguien la mira.
        if (_shared is not null && Wanted(ref _cpuWantedAt) && _cpuSequenceWritten != _written)
            ReadBack();
    }

    private void CopyToShared(ID3D11Texture2D texture, int x, int y, int w, int h)
    {
        // Recortar los bordes del entorno gráfico (área cliente de la ventana) y lo que pida el usuario.
        // Los bordes dependen del tamaño de la ventana: se piden de nuevo sólo cuando cambia el tamaño del cuadro.
        if (_options.ContentOnly && _hwnd != 0)
        {
            if (w != _marginForW || h != _marginForH)
            {
                _margins = Native.ClientMargins(_hwnd);
                _marginForW = w; _marginForH = h;
            }
        }
        (int ML, int MT, int MR, int MB) = _options.ContentOnly && _hwnd != 0 ? _margins : (0, 0, 0, 0);
        int L = ML + Math.Max(0, _options.CropLeft);
        int T = MT + Math.Max(0, _options.CropTop);
        int R = MR + Math.Max(0, _options.CropRight);
        int B = MB + Math.Max(0, _options.CropBottom);
        // If the crops leave under 16 pixels, the far-side crop is dropped and the near side is
        // capped. For example, w=100, L=90, R=20 becomes L=84, R=0, a width of 16.
        if (w - L - R < 16) { L = Math.Min(L, Math.Max(0, w - 16)); R = 0; }
        if (h - T - B < 16) { T = Math.Min(T, Math.Max(0, h - 16)); B = 0; }

        // Dimensiones pares.
        int Width = w - L - R & ~1, Height = h - T - B & ~1;
        if (Width < 2 || Height < 2)
            return;

        if (_shared is null || Width != _texW || Height != _texH)
            AllocateShared(Width, Height);

        // While readers hold the mutex for over 100 ms, the frame is dropped. _written and the
        // published sequence do not advance.
        if (!KeyedMutex.TryAcquire(_mutex, 100))
            return;
        try
        {
            _context!.CopySubresourceRegion(_shared, 0, 0, 0, 0, texture, 0,
                new Vortice.Mathematics.Box(x + L, y + T, 0, x + L + Width, y + T + Height, 1));
        }
        finally
        {
            _mutex!.ReleaseSync(0);
        }
        _written++;
        lock (_sync)
        {
            // The handle, size and sequence are published together, and only after the copy. A
            // reader never sees a new texture's handle before its first frame is in it.
            _sharedHandle = _currentHandle;
            _width = Width;
            _height = Height;
            _sequence = _written;
            _closed = false;
        }
    }

    private void AllocateShared(int w, int h)
    {
        // La textura anterior puede seguir abierta en los devices que la leen: se suelta una vuelta después,
        // al llegar la siguiente, y no antes.
        _previousShared?.Dispose();
        _previousShared = _shared;
        _mutex?.Dispose();
        _staging?.Dispose();
        // Dropping the staging texture makes ReadBack create one with the new size.
        _staging = null;
        _shared = _device!.CreateTexture2D(new Texture2DDescription
        {
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            Usage = ResourceUsage.Default,
            CPUAccessFlags = CpuAccessFlags.None,
            SampleDescription = new SampleDescription(1, 0),
            MiscFlags = ResourceOptionFlags.SharedKeyedMutex,
        });
        _mutex = _shared.QueryInterface<IDXGIKeyedMutex>();
        using (var Resource = _shared.QueryInterface<IDXGIResource>())
            _currentHandle = Resource.SharedHandle;

        _texW = w;
        _texH = h;
        _cpuSequenceWritten = -1;       // imagen nueva en una textura nueva: toca llevársela otra vez
    }

    private unsafe void ReadBack()
    {
        _staging ??= _device!.CreateTexture2D(new Texture2DDescription
        {
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            Width = (uint)_texW,
            Height = (uint)_texH,
            MipLevels = 1,
            ArraySize = 1,
            BindFlags = BindFlags.None,
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
            SampleDescription = new SampleDescription(1, 0),
            MiscFlags = ResourceOptionFlags.None,
        });

        // El mutex sólo se retiene durante el CopyResource, no durante el mapeo y la copia.
        if (!KeyedMutex.TryAcquire(_mutex, 100))
            return;
        try
        {
            // Only this GPU copy runs under the mutex. The map and the memory copy below work on
            // the private staging texture.
            _context!.CopyResource(_staging, _shared);
        }
        finally
        {
            _mutex!.ReleaseSync(0);
        }

        // Se copia aquí, fuera del hilo del vídeo: el mapeo espera a que la GPU termine.
        var Mapped = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // Two buffers take turns. _cpuFrame is only swapped under _sync, where readers use it,
            // so the spare can be filled here without the lock.
            var Frame = _cpuSpare is not null && _cpuSpare.Width == _texW && _cpuSpare.Height == _texH
                ? _cpuSpare
                : new FrameBuffer(_texW, _texH);
            if (Frame != _cpuSpare)
                _cpuSpare?.Dispose();
            _cpuSpare = null;

            byte* Source = (byte*)Mapped.DataPointer;
            byte* TargetPointer = (byte*)Frame.Data;
            // Row by row because the mapped RowPitch need not equal the buffer's Stride.
            for (int Row = 0; Row < _texH; Row++)
            {
                Buffer.MemoryCopy(
                    Source + (long)Row * Mapped.RowPitch,
                    TargetPointer + (long)Row * Frame.Stride,
                    Frame.Stride,
                    Frame.Stride);
            }

            FrameBuffer? Released;
            lock (_sync)
            {
                Released = _cpuFrame;
                _cpuFrame = Frame;
                _cpuSequence = _written;
            }
            // The buffer readers just gave up becomes the next spare, so a steady size allocates
            // nothing per frame.
            _cpuSpare = Released;
        }
        finally
        {
            _context.Unmap(_staging, 0);
        }
        // Set only after a full copy. If the mutex timed out, the next Pump tries again.
        _cpuSequenceWritten = _written;
    }

    private void ReleaseTextures()
    {
        _mutex?.Dispose();
        _mutex = null;
        _staging?.Dispose();
        _staging = null;
        _shared?.Dispose();
        _shared = null;
        _previousShared?.Dispose();
        _previousShared = null;
        _cpuSpare?.Dispose();
        _cpuSpare = null;
        // A zero handle and size make the next frame allocate a fresh shared texture.
        _currentHandle = 0;
        _texW = _texH = 0;
    }
}
