using Vortice.Direct3D11;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace ZenvaTec.Engine.Inputs.Capture;

/// <summary>
/// Graba con Windows.Graphics.Capture: la ventana aunque otra la tape, o la pantalla entera.
/// Los cuadros llegan a un grupo propio, libre de hilos, y se recogen cuando se piden.
/// </summary>
internal sealed class WgcBackend : ICaptureBackend
{
    const DirectXPixelFormat PixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    const int Buffers = 2;

    readonly IDirect3DDevice _device;
    readonly GraphicsCaptureItem _item;
    readonly Direct3D11CaptureFramePool _pool;
    readonly GraphicsCaptureSession _session;
    readonly bool _followResize;
    SizeInt32 _poolSize;

    Direct3D11CaptureFrame? _frame;     // el cuadro entregado, hasta ReleaseFrame
    ID3D11Texture2D? _texture;

    public WgcBackend(ID3D11Device device, nint hwnd, nint hmonitor, bool showCursor, bool followResize)
    {
        _followResize = followResize;
        _item = WgcInterop.CreateItem(hwnd, hmonitor);
        _device = WgcInterop.CreateDevice(device);
        try
        {
            _poolSize = _item.Size;
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, PixelFormat, Buffers, _poolSize);
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = showCursor;
            _session.StartCapture();
        }
        catch
        {
            _session?.Dispose();
            _pool?.Dispose();
            _device.Dispose();
            throw;
        }
    }

    public string Name => "Windows.Graphics.Capture";

    public bool TryAcquire(out ID3D11Texture2D texture, out int x, out int y, out int width, out int height)
    {
        texture = null!; x = y = width = height = 0;

        // El cuadro anterior se devuelve al grupo antes de pedir otro.
        ReleaseFrame();

        var frame = _pool.TryGetNextFrame();
        if (frame is null) return false;

        // La ventana cambió de tamaño: el grupo se rehace a la nueva medida para los cuadros
        // siguientes. Sin seguirla, lo que sobresale del tamaño de partida queda fuera.
        var size = frame.ContentSize;
        if (_followResize && (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
            && size.Width > 0 && size.Height > 0)
        {
            _poolSize = size;
            _pool.Recreate(_device, PixelFormat, Buffers, size);
        }

        _frame = frame;
        _texture = WgcInterop.Texture(frame.Surface);

        // The content sits at the top left of the surface; a surface from before a resize may be
        // smaller than the content, so the copy stays inside both.
        var desc = _texture.Description;
        width = Math.Min(size.Width, (int)desc.Width);
        height = Math.Min(size.Height, (int)desc.Height);
        if (width < 2 || height < 2)
        {
            ReleaseFrame();
            width = height = 0;
            return false;
        }

        texture = _texture;
        return true;
    }

    public void ReleaseFrame()
    {
        _texture?.Dispose(); _texture = null;
        _frame?.Dispose(); _frame = null;
    }

    public void Dispose()
    {
        ReleaseFrame();
        _session.Dispose();
        _pool.Dispose();
        _device.Dispose();
    }
}
