using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenvaTec.Engine.Inputs.Capture;

/// <summary>
/// Graba con la duplicación del escritorio de DXGI: el monitor entero o, si se
/// pidió una ventana, su marco recortado a ese monitor.
/// </summary>
internal sealed class DuplicationBackend : ICaptureBackend
{
    readonly ID3D11Device _device;
    readonly nint _hwnd, _hmonitor;

    IDXGIOutputDuplication? _duplication;
    IDXGIResource? _resource;
    ID3D11Texture2D? _texture;
    bool _holding;                  // un cuadro sin soltar impide coger el siguiente

    int _ox, _oy, _ow, _oh;         // el monitor, en coordenadas del escritorio

    public DuplicationBackend(ID3D11Device device, nint hwnd, nint hmonitor)
    {
        _device = device; _hwnd = hwnd;
        // With no monitor given, the one nearest the window is used.
        _hmonitor = hmonitor != 0 ? hmonitor : Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
        Open();
    }

    public string Name => "duplicación del escritorio";

    /// <summary>
    /// El duplicador depende de la pantalla concreta, así que se busca la salida
    /// que corresponde con esa pantalla y no "la placa". Si no hay ninguna, es
    /// porque la pantalla está conectada a otra placa y aquí no se la puede grabar.
    /// </summary>
    void Open()
    {
        // Any earlier duplicator is disposed before reopening.
        _duplication?.Dispose(); _duplication = null;

        using var dxgi = _device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();

        // EnumOutputs fails past the last output, which ends the loop.
        for (uint i = 0; adapter.EnumOutputs(i, out var output).Success; i++)
        {
            using (output)
            {
                var desc = output.Description;
                // Only the output whose monitor handle matches is duplicated.
                if (desc.Monitor != _hmonitor) continue;

                _ox = desc.DesktopCoordinates.Left; _oy = desc.DesktopCoordinates.Top;
                _ow = desc.DesktopCoordinates.Right - _ox;
                _oh = desc.DesktopCoordinates.Bottom - _oy;

                using var output1 = output.QueryInterface<IDXGIOutput1>();
                _duplication = output1.DuplicateOutput(_device);
                return;
            }
        }
        throw new InvalidOperationException("esa pantalla está conectada a otra placa de video");
    }

    public bool TryAcquire(out ID3D11Texture2D? texture, out int x, out int y, out int width, out int height)
    {
        texture = null; x = y = width = height = 0;

        // La textura del cuadro anterior se suelta siempre, aquí o saliendo.
        ReleaseFrame();

        // A duplicator dropped after AccessLost is rebuilt here; Open throws if the screen is
        // gone.
        if (_duplication is null) Open();

        // A zero timeout returns at once instead of waiting for a frame.
        var r = _duplication!.AcquireNextFrame(0, out var info, out _resource);
        if (r.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code) return false;
        if (r.Code == Vortice.DXGI.ResultCode.AccessLost.Code)
        {
            // Cambió el modo o se activó el escritorio seguro: el duplicador se
            // rehace y se sigue otro cuadro.
            _duplication!.Dispose(); _duplication = null;
            return false;
        }
        r.CheckError();

        // Set only after a successful acquire, so ReleaseFrame releases only frames actually held.
        _holding = true;

        // Sin presentación ni cuadros acumulados no hay imagen nueva.
        if (info.LastPresentTime == 0 && info.AccumulatedFrames == 0)
        {
            ReleaseFrame();
            return false;
        }

        _texture = _resource.QueryInterface<ID3D11Texture2D>();

        // Sin ventana, lo que se pidió es la pantalla entera; con ventana, su
        // marco recortado al monitor.
        int vx = 0, vy = 0, vw = _ow, vh = _oh;

        if (_hwnd != 0)
        {
            using var dpi = Native.PerMonitorDpi();
            if (!Native.FrameBounds(_hwnd, out var b))
            {
                ReleaseFrame();
                return false;
            }
            // Window frame cut to the monitor, relative to its origin. Example: monitor at 1920,0
            // sized 1920x1080 and window 1800..2400 by 100..700 give 0,100 sized 480x600.
            var l = Math.Max(b.Left, _ox);
            var t = Math.Max(b.Top, _oy);
            var rr = Math.Min(b.Right, _ox + _ow);
            var bb = Math.Min(b.Bottom, _oy + _oh);
            vx = l - _ox; vy = t - _oy; vw = rr - l; vh = bb - t;
        }

        // A window off this monitor gives zero or negative size, and the frame is dropped.
        if (vw < 2 || vh < 2) { ReleaseFrame(); return false; }

        // The texture stays owned here and is valid only until the next TryAcquire, ReleaseFrame
        // or Dispose.
        texture = _texture; x = vx; y = vy; width = vw; height = vh;
        return true;
    }

    public void ReleaseFrame()
    {
        _texture?.Dispose(); _texture = null;
        _resource?.Dispose(); _resource = null;
        if (_holding)
        {
            // Failures on release are ignored so the next acquire and Dispose still go ahead.
            try { _duplication?.ReleaseFrame(); } catch { }
        }
        _holding = false;
    }

    public void Dispose()
    {
        ReleaseFrame();
        _duplication?.Dispose(); _duplication = null;
    }
}
