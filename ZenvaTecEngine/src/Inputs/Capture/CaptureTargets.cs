using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenvaTec.Engine.Inputs.Capture;

/// <summary>
/// Una ventana (o app de la Store) que se puede grabar. El proceso se consulta
/// de paso: de él sale el audio.
/// </summary>
public sealed record CaptureWindow(
    nint Handle, string Title, string ClassName,
    string ProcessName, int ProcessId, int Width, int Height);

/// <summary>Un monitor.</summary>
public sealed record CaptureMonitor(
    int Number, string DeviceName, nint Handle,
    int X, int Y, int Width, int Height, bool Primary);

/// <summary>
/// Lists recordable windows and screens, finds a chosen target again, and draws small previews of
/// them.
/// </summary>
public static class CaptureTargets
{
    /// <summary>Qué ventanas se pueden grabar, sin contar las de este proceso.</summary>
    public static IReadOnlyList<CaptureWindow> Windows()
    {
        var found = new List<CaptureWindow>();
        var self = Environment.ProcessId;

        // The PerMonitorDpi scope ends when enumeration finishes, so every size is read inside it.
        using (Native.PerMonitorDpi()) Native.EnumWindows((hwnd, _) =>
        {
            try
            {
                var w = Describe(hwnd);
                // Windows of this process are left out so the app never offers itself.
                if (w is not null && w.ProcessId != self && IsCapturable(hwnd, w))
                    found.Add(w);
            }
            catch { }
            // Always returning true keeps enumeration going, so a window that throws or closes
            // midway is just skipped.
            return true;
        }, 0);

        return found;
    }

    /// <summary>
    /// Lo que la ventanilla de selección de ventanas del sistema muestra y nada
    /// más: ventanas visibles, de primer nivel, con título y de un tamaño útil.
    /// </summary>
    static bool IsCapturable(nint hwnd, CaptureWindow w)
    {
        if (!Native.IsWindowVisible(hwnd) || string.IsNullOrWhiteSpace(w.Title)) return false;

        // Ventana de primer nivel con su propia barra, no la botonera interior.
        if (Native.GetAncestor(hwnd, 2 /*GA_ROOT*/) != hwnd) return false;

        var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0) return false;   // paneles y tooltips
        if (Native.IsCloaked(hwnd)) return false;                // UWP en escritorios virtuales

        if (w.ClassName is "Progman" or "WorkerW" or "Shell_TrayWnd"
            or "Windows.UI.Core.CoreWindow")                     // escritorio y sus rejas
            return false;

        // A minimized window passes whatever size it reports, so it still shows in the list.
        return (w.Width >= 64 && w.Height >= 48) || Native.IsIconic(hwnd);
    }

    /// <summary>Datos de una ventana: de dónde viene su audio, cuánto mide.</summary>
    public static CaptureWindow? Describe(nint hwnd)
    {
        if (!Native.IsWindow(hwnd)) return null;

        // Two spare characters leave room for the terminator; GetWindowText gets the whole
        // capacity as its limit.
        var title = new StringBuilder(Native.GetWindowTextLength(hwnd) + 2);
        Native.GetWindowText(hwnd, title, title.Capacity);

        var cls = new StringBuilder(256);
        Native.GetClassName(hwnd, cls, cls.Capacity);

        var pid = AudioProcessOf(hwnd);
        var (width, height) = Native.FrameSize(hwnd);

        return new CaptureWindow(hwnd, title.ToString(), cls.ToString(),
            ProcessName(pid), pid, width, height);
    }

    /// <summary>
    /// El proceso cuyo audio pertenece a esta ventana. Para una app de la Store
    /// `GetWindowThreadProcessId` devuelve el marco
    /// (`ApplicationFrameHost`), cuyo sonido no existe; hay que bajar hasta la
    /// ventana que adentro es suya.
    /// </summary>
    public static int AudioProcessOf(nint hwnd)
    {
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // ProcessName gives "" when the lookup fails, so such a window keeps its own pid.
        if (!ProcessName((int)pid).Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
            return (int)pid;

        var inner = pid;
        // The first child owned by another process wins; if there is none, the frame host's pid is
        // returned.
        Native.EnumChildWindows(hwnd, (child, _) =>
        {
            Native.GetWindowThreadProcessId(child, out var p);
            if (p == pid) return true;      // adentro también son de la casa
            inner = p;
            return false;
        }, 0);

        return (int)inner;
    }

    public static string ProcessName(int pid)
    {
        // The process may have exited or be closed to us; either way the name is "".
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return ""; }
    }

    /// <summary>
    /// Pantallas numeradas desde 1: la principal primero, y el resto de
    /// izquierda a derecha y de arriba abajo.
    /// </summary>
    public static IReadOnlyList<CaptureMonitor> Monitors()
    {
        var raw = new List<(nint Handle, string Device, Native.RECT Bounds, bool Primary)>();

        using (Native.PerMonitorDpi()) Native.EnumDisplayMonitors(0, 0, (h, _, _, _) =>
        {
            var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            if (Native.GetMonitorInfo(h, ref info))
                raw.Add((h, info.szDevice, info.rcMonitor, (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0));
            return true;
        }, 0);

        // Descending on Primary puts true first. Example: primary at 0, others at -1920 and 1920
        // are numbered 1, 2 and 3.
        return raw.OrderByDescending(m => m.Primary).ThenBy(m => m.Bounds.Left).ThenBy(m => m.Bounds.Top)
            .Select((m, i) => new CaptureMonitor(i + 1, m.Device, m.Handle,
                m.Bounds.Left, m.Bounds.Top,
                m.Bounds.Right - m.Bounds.Left, m.Bounds.Bottom - m.Bounds.Top, m.Primary))
            .ToList();
    }

    /// <summary>
    /// La ventana que se eligió: por su handle si sigue siendo del mismo proceso
    /// y clase; si no, la del mismo proceso con el título más parecido, siempre
    /// que se parezca lo bastante.
    /// </summary>
    public static CaptureWindow? FindWindow(WindowCaptureOptions o)
    {
        // El handle con el que se eligió, si todavía es la misma ventana.
        if (o.WindowHandle != 0)
        {
            var hwnd = new nint(o.WindowHandle);
            var w = Describe(hwnd);
            // Handle values get reused, so the handle counts only if process and class still
            // match.
            if (w is not null && w.ProcessName.Equals(o.ProcessName, StringComparison.OrdinalIgnoreCase)
                && w.ClassName == o.WindowClass)
                return w;
        }
        // Without a process name there is nothing to search by.
        if (string.IsNullOrEmpty(o.ProcessName)) return null;

        CaptureWindow? best = null;
        var score = 0.0;

        foreach (var w in Windows())
        {
            if (!w.ProcessName.Equals(o.ProcessName, StringComparison.OrdinalIgnoreCase)) continue;

            // A class match adds 0.25. Example: a title sharing 1 of 4 words scores 0.25, reaching
            // 0.5 only with the class match.
            var s = TitleSimilarity(o.WindowTitle, w.Title) + (w.ClassName == o.WindowClass ? 0.25 : 0);
            // Strict comparison keeps the first window on ties, and with score starting at 0 a
            // zero-score window is never chosen.
            if (s > score) { score = s; best = w; }
        }
        return score >= 0.5 ? best : null;
    }

    public static double TitleSimilarity(string a, string b)
    {
        a = a.Trim(); b = b.Trim();
        // Two empty titles match fully; only one empty gives 0.
        if (a.Length == 0 || b.Length == 0) return a.Length == b.Length ? 1 : 0;
        if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return 1;
        if (a.Contains(b, StringComparison.OrdinalIgnoreCase) ||
            b.Contains(a, StringComparison.OrdinalIgnoreCase)) return .8;

        var wa = Words(a); var wb = Words(b);
        if (wa.Count == 0 || wb.Count == 0) return 0;
        // Shared words over the larger set. Example: {report, draft, word} and {report, final,
        // word} give 2/3, about 0.67.
        return (double)wa.Intersect(wb).Count() / Math.Max(wa.Count, wb.Count);
    }

    /// <summary>
    /// Words are lowercased, single characters dropped and duplicates collapsed.
    /// </summary>
    static HashSet<string> Words(string s) => s
        .Split([' ', '-', '|', '·', '—', '(', ')', ':'], StringSplitOptions.RemoveEmptyEntries)
        .Select(w => w.ToLowerInvariant())
        .Where(w => w.Length > 1)
        .ToHashSet();

    /// <summary>Por device_id; si no, por número; si se buscaba el primero, el primero.</summary>
    public static CaptureMonitor? FindMonitor(WindowCaptureOptions o)
    {
        var all = Monitors();

        var byDevice = all.FirstOrDefault(m => m.DeviceName.Equals(o.MonitorDevice, StringComparison.OrdinalIgnoreCase));
        if (byDevice is not null) return byDevice;

        var byNumber = all.FirstOrDefault(m => m.Number == o.MonitorNumber);
        if (byNumber is not null) return byNumber;

        // Cuando el buscado no es el primero y no aparece, no se adivina.
        return all.Count > 0 && o.MonitorNumber <= 1 ? all[0] : null;
    }

    // ------------------------------------------------------------------ miniaturas

    /// <summary>
    /// La ventana pintada por ella misma con PrintWindow, aunque otra la tape.
    /// Minimizada o diminuta no da miniatura.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height)? WindowThumbnail(nint hwnd, int maxWidth)
    {
        using var dpi = Native.PerMonitorDpi();
        if (Native.IsIconic(hwnd) || !Native.GetWindowRect(hwnd, out var r)) return null;

        var w = r.Right - r.Left; var h = r.Bottom - r.Top;
        // Windows under 8 pixels on a side give no thumbnail.
        if (w < 8 || h < 8) return null;
        return Native.Snapshot(w, h, maxWidth, dc => Native.PrintWindow(hwnd, dc, Native.PW_RENDERFULLCONTENT));
    }

    /// <summary>El monitor tal como se vería, con lo que tenga encima.</summary>
    public static (byte[] Pixels, int Width, int Height)? MonitorThumbnail(CaptureMonitor m, int maxWidth)
    {
        using var dpi = Native.PerMonitorDpi();
        return Native.Snapshot(m.Width, m.Height, maxWidth, dc =>
        {
            // The screen DC is released even if BitBlt throws.
            var screen = Native.GetDC(0);
            try { return Native.BitBlt(dc, 0, 0, m.Width, m.Height, screen, m.X, m.Y, Native.SRCCOPY); }
            finally { Native.ReleaseDC(0, screen); }
        });
    }
}
