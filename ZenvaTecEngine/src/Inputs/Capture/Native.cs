using System.Runtime.InteropServices;
using System.Text;

namespace ZenvaTec.Engine.Inputs.Capture;

/// <summary>
/// Las llamadas de Windows (user32, gdi32, dwmapi) con que se buscan ventanas y pantallas, se
/// miden y se sacan sus miniaturas.
/// </summary>
internal static class Native
{
    // ------------------------------------------------------------------ ventanas

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hwnd, uint flags);

    public const int GWL_EXSTYLE = -20;
    public const long WS_EX_TOOLWINDOW = 0x80;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    /// <summary>GetWindowLongPtr sólo existe en 64 bits; en 32 es GetWindowLong.</summary>
    public static nint GetWindowLongPtr(nint hwnd, int index) =>
        nint.Size == 8 ? GetWindowLongPtr64(hwnd, index) : GetWindowLong32(hwnd, index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")]
    public static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
    public static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
    public static extern int GetClassName(nint hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    // ------------------------------------------------------------------ DWM

    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>
    /// Oculta por el DWM aunque se diga visible: apps de la Store suspendidas o en otro
    /// escritorio virtual.
    /// </summary>
    public static bool IsCloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>
    /// El marco visible en coordenadas de pantalla: sin la sombra invisible que GetWindowRect
    /// cuenta desde Windows 10. Sin DWM, el rectángulo de la ventana. False si la ventana ya no
    /// está.
    /// </summary>
    public static bool FrameBounds(nint hwnd, out RECT bounds)
    {
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out bounds, Marshal.SizeOf<RECT>()) == 0)
            return true;
        return GetWindowRect(hwnd, out bounds);
    }

    /// <summary>Ancho y alto del marco visible; cero si la ventana no está.</summary>
    public static (int Width, int Height) FrameSize(nint hwnd) =>
        FrameBounds(hwnd, out var r) ? (r.Right - r.Left, r.Bottom - r.Top) : (0, 0);

    /// <summary>
    /// Los píxeles entre el marco visible y el área cliente: barra de título y bordes. Lo que
    /// se graba es el marco, así que esto es lo que hay que recortar para quedarse con el
    /// contenido.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom) ClientMargins(nint hwnd)
    {
        using var dpi = PerMonitorDpi();
        if (!FrameBounds(hwnd, out var frame) || !GetClientRect(hwnd, out var client))
            return (0, 0, 0, 0);
        var origin = new POINT();
        if (!ClientToScreen(hwnd, ref origin))
            return (0, 0, 0, 0);

        int left = origin.X - frame.Left;
        int top = origin.Y - frame.Top;
        int right = frame.Right - (origin.X + client.Right);
        int bottom = frame.Bottom - (origin.Y + client.Bottom);
        return (Math.Max(0, left), Math.Max(0, top), Math.Max(0, right), Math.Max(0, bottom));
    }

    // ------------------------------------------------------------------ pantallas

    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    public const uint MONITORINFOF_PRIMARY = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX info);

    public const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, uint flags);

    // ------------------------------------------------------------------ DPI

    private static readonly nint PerMonitorAwareV2 = -4;   // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>
    /// Mientras dure, este hilo ve píxeles reales de cada pantalla y no los escalados; al
    /// soltarlo vuelve a lo que tenía.
    /// </summary>
    public static IDisposable PerMonitorDpi() => new DpiScope(SetThreadDpiAwarenessContext(PerMonitorAwareV2));

    private sealed class DpiScope(nint previous) : IDisposable
    {
        private nint _previous = previous;

        public void Dispose()
        {
            // Zero: the change failed (older Windows), so there is nothing to restore.
            if (_previous != 0)
                SetThreadDpiAwarenessContext(_previous);
            _previous = 0;
        }
    }

    // ------------------------------------------------------------------ miniaturas

    public const uint PW_RENDERFULLCONTENT = 2;
    public const uint SRCCOPY = 0x00CC0020;

    [DllImport("user32.dll")]
    public static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sx, int sy, uint rop);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(nint dest, int x, int y, int width, int height,
        nint source, int sx, int sy, int sw, int sh, uint rop);

    private const int HALFTONE = 4;

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER info, uint usage,
        out nint bits, nint section, uint offset);

    /// <summary>
    /// Un DC en memoria con un bitmap de 32 bits de arriba abajo, w×h: lo pinta <paramref name="paint"/>,
    /// se reduce a no más de <paramref name="maxWidth"/> de ancho y sale en BGRA, filas de ancho×4.
    /// Null si no se pudo pintar.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height)? Snapshot(int w, int h, int maxWidth, Func<nint, bool> paint)
    {
        int tw = w, th = h;
        if (w > maxWidth)
        {
            tw = maxWidth;
            th = Math.Max(1, (int)((long)h * maxWidth / w));
        }

        var screen = GetDC(0);
        var full = Surface.Create(screen, w, h);
        var small = tw != w ? Surface.Create(screen, tw, th) : null;
        ReleaseDC(0, screen);
        try
        {
            if (full is null || (tw != w && small is null) || !paint(full.Value.Dc))
                return null;

            var result = full.Value;
            if (small is { } s)
            {
                SetStretchBltMode(s.Dc, HALFTONE);
                SetBrushOrgEx(s.Dc, 0, 0, 0);
                if (!StretchBlt(s.Dc, 0, 0, tw, th, full.Value.Dc, 0, 0, w, h, SRCCOPY))
                    return null;
                result = s;
            }

            GdiFlush();
            var pixels = new byte[tw * th * 4];
            Marshal.Copy(result.Bits, pixels, 0, pixels.Length);
            return (pixels, tw, th);
        }
        finally
        {
            full?.Dispose();
            small?.Dispose();
        }
    }

    /// <summary>Un DC en memoria con su bitmap elegido.</summary>
    private readonly record struct Surface(nint Dc, nint Bitmap, nint Old, nint Bits)
    {
        public static Surface? Create(nint screen, int w, int h)
        {
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = w,
                biHeight = -h,          // negativo: la primera fila es la de arriba
                biPlanes = 1,
                biBitCount = 32,
            };
            var bitmap = CreateDIBSection(screen, ref header, 0 /*DIB_RGB_COLORS*/, out var bits, 0, 0);
            if (bitmap == 0)
                return null;
            var dc = CreateCompatibleDC(screen);
            if (dc == 0)
            {
                DeleteObject(bitmap);
                return null;
            }
            return new Surface(dc, bitmap, SelectObject(dc, bitmap), bits);
        }

        public void Dispose()
        {
            SelectObject(Dc, Old);
            DeleteDC(Dc);
            DeleteObject(Bitmap);
        }
    }
}
