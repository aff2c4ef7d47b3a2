using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenvaTec.Services;

/// <summary>Hebra de segundo plano que mide la sonoridad de los archivos en disco y rellena
/// <see cref="LoudnessCache"/>. Convive con todo lo demás: es BelowNormal, usa FFmpeg con prioridad
/// Idle y pausa si el procesador está ocupado (GetSystemTimes).
///
/// Mide en el orden de la lista que recibe <see cref="SetPlan"/>, que se reemplaza entera en cada cambio.
/// El disco se revisa solo en las primeras entradas; más atrás se fía de lo ya medido.</summary>
public sealed class LoudnessScanner : IDisposable
{
    /// <summary>Lo que dura más que esto se estima con tramos repartidos en vez de medirse entero.</summary>
    private const double LongSec = 15 * 60;
    private const double SliceSec = 20;
    private const int Slices = 6;
    /// <summary>Cuántas entradas del frente del plan se revisan siempre en disco.</summary>
    private const int DiskCheckFirst = 50;

    /// <summary>Un archivo a medir: ruta y duración en segundos.</summary>
    public readonly record struct Job(string Path, double Seconds);

    private readonly LoudnessCache _cache;
    private readonly Func<string?> _ffmpeg;
    private readonly LoggingService _logger;
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _stop;
    private Process? _process;

    /// <summary>Fallos por clave de archivo: cuántos van y hasta cuándo no se reintenta.</summary>
    private readonly Dictionary<string, (int failures, DateTime retryAt)> _failed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Lo que hay que medir, en orden. Se reemplaza entero con <see cref="SetPlan"/>.</summary>
    private volatile Job[] _plan = Array.Empty<Job>();

    public volatile bool Enabled;
    public Func<bool>? MustWait { get; set; }

    /// <summary>Se invoca tras medir un archivo, con su ruta.</summary>
    public event Action<string>? Measured;

    /// <summary>Nombre del archivo que está midiendo ahora mismo, o null.</summary>
    public string? Current { get; private set; }

    /// <summary>Por qué está en pausa ahora mismo, o null si está corriendo o desactivado.</summary>
    public string? PausedReason { get; private set; }

    public LoudnessScanner(LoudnessCache cache, Func<string?> ffmpeg, LoggingService logger)
    {
        _cache = cache;
        _ffmpeg = ffmpeg;
        _logger = logger;
        _thread = new Thread(Loop) { IsBackground = true, Name = "Sonoridad", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>Reemplaza la lista ordenada de archivos a medir (ruta y segundos de cada uno) y despierta la hebra.</summary>
    public void SetPlan(IReadOnlyList<Job> plan)
    {
        // The plan is copied into a new array, so later changes to the caller's list do not reach
        // the scanner. The volatile field makes the swap visible to the scanning thread.
        _plan = new List<Job>(plan).ToArray();
        _wake.Set();
    }

    public IReadOnlyList<Job> Plan => _plan;

    /// <summary>Olvida los fallos anotados para que se reintente todo enseguida.</summary>
    public void ResetFailures()
    {
        lock (_failed) _failed.Clear();
        _wake.Set();
    }

    private void Loop()
    {
        while (!_stop)
        {
            // The thread wakes at least once a second without a signal, which also sets the pace
            // of the processor checks in WaitReason.
            _wake.WaitOne(1000);
            if (_stop) break;
            if (!Enabled) { PausedReason = null; continue; }
            string? pause = WaitReason();
            if (pause != null)
            {
                if (PausedReason != pause) _logger.Debug($"Normalizar: medición en pausa ({pause})");
                PausedReason = pause;
                continue;
            }
            PausedReason = null;
            var next = Next();
            // With nothing to measure it waits up to 10 s, or less if SetPlan or ResetFailures
            // signals.
            if (next == null) { _wake.WaitOne(10_000); continue; }
            MeasureOne(next.Value.job, next.Value.key, next.Value.full);
            // Tras medir, vuelve a empezar por lo de delante.
            _wake.Set();
        }
    }

    /// <summary>Lo primero del plan que está en disco y no tiene medida válida (entera si no es larga).
    /// Si todo lo tiene, lo primero que solo está estimado, para medirlo entero.</summary>
    private (Job job, FileKey key, bool full)? Next()
    {
        var plan = _plan;   // una foto: una orden nueva a mitad solo vale desde la vuelta que viene
        (Job job, FileKey key, bool full)? estimate = null;
        for (int i = 0; i < plan.Length; i++)
        {
            var job = plan[i];
            // If the plan is replaced mid-scan, this pass is abandoned and the loop starts over on
            // the new plan.
            if (_stop || !Enabled || !ReferenceEquals(plan, _plan)) return null;
            // Detrás del frente no se revisa el disco: lo ya medido entero se da por bueno.
            if (i >= DiskCheckFirst && _cache.HasMeasure(job.Path))
            {
                var cached = _cache.Get(job.Path);
                if (cached != null && !cached.Partial) continue;  // medida completa: nada que hacer
            }
            if (FileKey.Of(job.Path) is not { } key) continue;   // no está en disco (se movió, se quitó)
            lock (_failed) if (_failed.TryGetValue(key.Text, out var notBefore) && notBefore.retryAt > DateTime.UtcNow) continue;
            var v = _cache.GetValid(key);
            // The stored measure no longer matches the file on disk, so it is cleared. Files up to
            // 15 minutes are measured whole and longer ones are estimated.
            if (v == null) { if (_cache.HasMeasure(job.Path)) _cache.Invalidate(job.Path); return (job, key, job.Seconds <= LongSec); }
            // Only the first estimate is kept. Any later file in the plan that lacks a valid
            // measure is returned ahead of it.
            if (v.Partial) estimate ??= (job, key, true);
        }
        return estimate;
    }

    private void MeasureOne(Job job, FileKey key, bool full)
    {
        string name = Path.GetFileName(job.Path);
        Current = name;
        var sw = Stopwatch.StartNew();
        try
        {
            string args;
            int timeout;
            if (full)
            {
                args = $"-hide_banner -nostats -nostdin -threads 1 -i \"{job.Path}\" -map 0:a:0 -vn -sn -dn -ac 2 -af ebur128=peak=true:framelog=quiet -f null -";
                // For example, 600 s gives (600 / 20 + 30) × 1000 = 60,000 ms. An unknown length
                // (0 or less) gives 630,000 ms.
                timeout = (int)((job.Seconds > 0 ? job.Seconds / SliceSec : 600) + 30) * 1000;
            }
            else
            {
                var sb = new StringBuilder("-hide_banner -nostats -nostdin -threads 1 ");
                var tags = new StringBuilder();
                for (int s = 0; s < Slices; s++)
                {
                    // Slice starts run from 5 % to 90 % of the length. For 3600 s they fall at
                    // 180, 792, 1404, 2016, 2628 and 3240 s, so 120 s are measured in total.
                    double start = job.Seconds * (0.05 + 0.85 * s / (Slices - 1));
                    // Putting -ss before each -i seeks every input separately. The invariant
                    // culture keeps a dot as the decimal separator for FFmpeg.
                    sb.Append(CultureInfo.InvariantCulture, $"-ss {start:0.###} -t {SliceSec} -i \"{job.Path}\" ");
                    tags.Append($"[{s}:a:0]");
                }
                // The six inputs are joined into one stream and forced to stereo before ebur128,
                // so the result is a single integrated value.
                sb.Append($"-filter_complex \"{tags}concat=n={Slices}:v=0:a=1,aformat=channel_layouts=stereo,ebur128=peak=true:framelog=quiet\" -f null -");
                args = sb.ToString();
                timeout = 90_000;
            }

            var r = Run(args, timeout, out bool interrupted);
            if (_stop) return;  // cerrando: falló por eso, no por el archivo, y sin medida que guardar
            // An interrupted run records no failure, so the file stays unmeasured and is picked up
            // again after the pause.
            if (r == null) { if (interrupted) return; Fail(key, name, "FFmpeg no dio la sonoridad"); return; }

            // An estimate is stored as Partial, so Next later returns it to be measured whole.
            _cache.SetMeasure(key, r.Value.I, r.Value.TP, r.Value.LRA, !full);
            lock (_failed) _failed.Remove(key.Text);
            var ci = CultureInfo.CurrentCulture;
            _logger.Info($"Normalizar: medido «{name}» {(full ? "" : "(estimación) ")}{r.Value.I.ToString("0.0", ci)} LUFS, " +
                         $"pico {r.Value.TP.ToString("0.0", ci)} dBTP, LRA {r.Value.LRA.ToString("0.0", ci)} LU en {sw.Elapsed.TotalSeconds.ToString("0.0", ci)} s");
            Measured?.Invoke(job.Path);
        }
        catch (Exception e) { Fail(key, name, e.Message); }
        finally { Current = null; }
    }

    private static readonly Regex RxI = new(@"^\s*I:\s*(-?[\d.]+|-inf)\s*LUFS", RegexOptions.Multiline);
    private static readonly Regex RxLra = new(@"^\s*LRA:\s*(-?[\d.]+)\s*LU\s*$", RegexOptions.Multiline);
    private static readonly Regex RxPeak = new(@"^\s*Peak:\s*(-?[\d.]+|-inf)\s*dBFS", RegexOptions.Multiline);

    /// <summary>Anota un fallo y aplaza el reintento con espera exponencial: 10 min, doblando en cada
    /// fallo, hasta un día como mucho.</summary>
    private void Fail(FileKey key, string name, string why)
    {
        lock (_failed)
        {
            int n = _failed.TryGetValue(key.Text, out var f) ? f.failures + 1 : 1;
            var wait = TimeSpan.FromMinutes(Math.Min(1440, 10 * Math.Pow(2, n - 1)));
            // Failures 1, 2 and 3 wait 10, 20 and 40 min. From the ninth failure (2560 min) the
            // wait is capped at 1440 min.
            _failed[key.Text] = (n, DateTime.UtcNow + wait);
            _logger.Warn($"Normalizar: no se pudo medir «{name}» ({why}); suena tal cual y se reintenta en {wait.TotalMinutes:0} min");
        }
    }

    /// <returns>La sonoridad, o null si FFmpeg falla, no responde a tiempo o se le corta.
    /// <paramref name="interrupted"/> indica que se cortó por cerrar, desactivar o pausar, no por el archivo.</returns>
    private (double I, double LRA, double TP)? Run(string args, int timeoutMs, out bool interrupted)
    {
        interrupted = false;
        var psi = new ProcessStartInfo(_ffmpeg()!, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
            StandardErrorEncoding = Encoding.UTF8
        };
        var err = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
        p.OutputDataReceived += (_, _) => { };   // imprescindible: si no se drena, ebur128 bloquea el pipe
        if (!p.Start()) return null;
        // Setting the priority can fail, for example if the process has already exited. The
        // measurement goes on regardless.
        try { p.PriorityClass = ProcessPriorityClass.Idle; } catch { }
        // The process is published under the lock so Dispose can kill a running FFmpeg.
        lock (_procSync) _process = p;
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        string txt;
        try
        {
            var sw = Stopwatch.StartNew();
            // Polling once a second lets closing, disabling, pausing or the timeout take effect
            // mid-file.
            while (!p.WaitForExit(1000))
            {
                bool stopNow = _stop || !Enabled || WaitReason() != null;
                if (stopNow || sw.ElapsedMilliseconds > timeoutMs)
                {
                    interrupted = stopNow;
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return null;
                }
            }
            p.WaitForExit();   // espera a que termine la lectura asíncrona de la salida
        }
        finally { lock (_procSync) _process = null; }
        lock (err) txt = err.ToString();

        // Only the text after the last Summary: is searched, so the patterns read the final
        // summary block and nothing before it.
        int summary = txt.LastIndexOf("Summary:", StringComparison.Ordinal);
        if (summary < 0) return null;
        txt = txt[summary..];
        var mi = RxI.Match(txt);
        if (!mi.Success) return null;
        // A missing LRA defaults to 0 and a missing peak to -70.
        double i = Parse(mi.Groups[1].Value), lra = 0, tp = -70;
        var ml = RxLra.Match(txt);
        if (ml != null && ml.Success) lra = Parse(ml.Groups[1].Value);
        var mp = RxPeak.Match(txt);
        if (mp != null && mp.Success) tp = Parse(mp.Groups[1].Value);
        return (i, lra, tp);
    }

    private static double Parse(string s)
    {
        // -70 is the floor: "-inf", "-82.5" and unparsable text all become -70.
        if (s is "-inf") return -70;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Math.Max(-70, v) : -70;
    }

    /// <summary>Motivo para no medir ahora, o null: lo pide <see cref="MustWait"/>, o el procesador lleva
    /// cinco comprobaciones seguidas por encima del 70 %.</summary>
    private string? WaitReason()
    {
        if (MustWait?.Invoke() == true) return "PC modesta con streaming o grabación";
        double cpu = SystemCpu();
        // This counts consecutive calls above 70 %, and a single call at or below 70 % resets it.
        // Loop and Run each call this about once a second.
        _highCpuSec = cpu > 70 ? _highCpuSec + 1 : 0;
        return _highCpuSec >= 5 ? $"procesador al {cpu:0} %" : null;
    }

    private int _highCpuSec;
    private readonly object _procSync = new();

    /// <summary>% de uso del sistema entre dos llamadas (GetSystemTimes, sin PerformanceCounter).</summary>
    private (long idle, long all) _lastCpu;

    private double SystemCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        long all = kernel.Value + user.Value;   // kernel ya incluye el inactivo
        var (prevIdle, prevAll) = _lastCpu;
        // The first call has no previous sample and returns 0.
        _lastCpu = (idle.Value, all);
        long dAll = all - prevAll, dIdle = idle.Value - prevIdle;
        // Kernel time already includes idle time, so busy time is all minus idle. For example,
        // dAll 1000 and dIdle 250 give 75 %.
        return prevAll == 0 || dAll <= 0 ? 0 : Math.Clamp(100.0 * (dAll - dIdle) / dAll, 0, 100);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime { public uint Low, High; public long Value => ((long)High << 32) | Low; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        // Killing FFmpeg makes Run return at once. The thread is a background thread, so a Join
        // that times out after 3 s does not keep the process alive.
        lock (_procSync) { try { _process?.Kill(entireProcessTree: true); } catch { } }
        _thread.Join(3000);
    }
}
