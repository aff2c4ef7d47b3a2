using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ZenvaTec.Engine.Inputs.Capture;

/// <summary>
/// El paso entre Windows.Graphics.Capture (WinRT) y Direct3D 11: el elemento a grabar desde
/// un hwnd o un monitor, el device de D3D11 como IDirect3DDevice, y la textura de cada cuadro.
/// Las interfaces de interop no vienen en la proyección: se llaman por su tabla.
/// </summary>
internal static unsafe class WgcInterop
{
    private static readonly Guid IidGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IidGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IidDirect3DDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>
    /// Windows 10 2004 (19041) en adelante: desde ahí se puede quitar el puntero de la captura,
    /// que el backend siempre decide.
    /// </summary>
    public static bool IsSupported()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            return false;
        try
        {
            return GraphicsCaptureSession.IsSupported();
        }
        catch
        {
            return false;
        }
    }

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);

    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>Lo que se graba: la ventana, o la pantalla cuando no hay ventana.</summary>
    public static GraphicsCaptureItem CreateItem(nint hwnd, nint hmonitor)
    {
        const string ClassName = "Windows.Graphics.Capture.GraphicsCaptureItem";
        Marshal.ThrowExceptionForHR(WindowsCreateString(ClassName, ClassName.Length, out var name));
        nint interop;
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(name, IidGraphicsCaptureItemInterop, out interop));
        }
        finally
        {
            WindowsDeleteString(name);
        }

        try
        {
            // IGraphicsCaptureItemInterop: 3 = CreateForWindow, 4 = CreateForMonitor, after IUnknown.
            var vtable = *(nint**)interop;
            var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)vtable[hwnd != 0 ? 3 : 4];
            nint item;
            Guid iid = IidGraphicsCaptureItem;
            Marshal.ThrowExceptionForHR(create(interop, hwnd != 0 ? hwnd : hmonitor, &iid, &item));
            try
            {
                return GraphicsCaptureItem.FromAbi(item);
            }
            finally
            {
                Marshal.Release(item);
            }
        }
        finally
        {
            Marshal.Release(interop);
        }
    }

    /// <summary>El device de D3D11 visto desde WinRT, para el grupo de cuadros.</summary>
    public static IDirect3DDevice CreateDevice(ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable));
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            Marshal.Release(inspectable);
        }
    }

    /// <summary>
    /// La textura de D3D11 detrás de la superficie de un cuadro. Es una referencia propia: quien
    /// la recibe la suelta.
    /// </summary>
    public static ID3D11Texture2D Texture(IDirect3DSurface surface)
    {
        var unknown = ((IWinRTObject)surface).NativeObject.ThisPtr;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, IidDirect3DDxgiInterfaceAccess, out var access));
        try
        {
            // IDirect3DDxgiInterfaceAccess: 3 = GetInterface, after IUnknown.
            var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)access)[3];
            Guid iid = typeof(ID3D11Texture2D).GUID;
            nint texture;
            Marshal.ThrowExceptionForHR(getInterface(access, &iid, &texture));
            return new ID3D11Texture2D(texture);
        }
        finally
        {
            Marshal.Release(access);
        }
    }
}
