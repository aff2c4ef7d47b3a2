using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ZenvaTec.Helpers;

/// <summary>
/// Una ventana sin marco (WindowStyle None con WindowChrome) maximizada tapa la barra de tareas y
/// se sale unos píxeles de la pantalla. Al maximizar, Windows pregunta el tamaño con
/// WM_GETMINMAXINFO: aquí se contesta con el área de trabajo del monitor donde está la ventana.
/// </summary>
public static class WindowChromeFix
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public Point Reserved;
        public Point MaxSize;
        public Point MaxPosition;
        public Point MinTrackSize;
        public Point MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    public static void Attach(Window window)
    {
        // The handle exists only once the window is initialised; before that the hook waits.
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero) Hook(handle);
        else window.SourceInitialized += (_, _) => Hook(new WindowInteropHelper(window).Handle);
    }

    private static void Hook(IntPtr handle) => HwndSource.FromHwnd(handle)?.AddHook(WndProc);

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmGetMinMaxInfo) return IntPtr.Zero;
        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
        var mmi = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // Position is relative to the monitor's own corner; the size is its work area.
        mmi.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        mmi.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        mmi.MaxSize.X = info.Work.Right - info.Work.Left;
        mmi.MaxSize.Y = info.Work.Bottom - info.Work.Top;
        Marshal.StructureToPtr(mmi, lParam, false);
        // Not marked handled: WPF still adds the track sizes from MinWidth/MinHeight.
        return IntPtr.Zero;
    }
}
