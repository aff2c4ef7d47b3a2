/*
 * Runs one background search for NDI sources and reports the current source names through Changed,
 * or an empty list with a message when the runtime cannot be acquired, is too old, or the search
 * fails. Start launches the thread. Run acquires the runtime, creates a finder, waits for source
 * changes and re-reads the list, and in its finally block destroys the finder and releases the
 * runtime. Dispose sets a stop flag and drops all subscribers.
 */
using ZenvaTec.Engine.Output;

namespace ZenvaTec.Engine.Inputs;

// Busca en la red las fuentes NDI (las que anuncia NDI Tools/OBS/equipos
// que emitan por red). Un solo buscador, corriendo en un hilo de fondo:
// cada cambio en la red dispara 'Changed' con la lista de fuentes actual
// (nombres únicos y ordenados).
public sealed class NdiFinder : IDisposable
{
    private readonly string? _groups;
    private readonly string? _extraIps;
    private Thread? _thread;
    /// <summary>
    /// Dispose sets this on the caller's thread while the loop reads it on the search thread. It is
    /// volatile so the loop sees the change without a lock.
    /// </summary>
    private volatile bool _stopping;

    public NdiFinder(string? groups = null, string? extraIps = null)
    {
        _groups   = groups;
        _extraIps = extraIps;
    }

    public static string RuntimeDownloadUrl => "https://ndi.link/NDIRedistV6";

    public event Action<IReadOnlyList<string>, string?>? Changed;

    public void Start()
    {
        // A second Start is ignored. The field is never cleared, so a finder cannot be started
        // again.
        if (_thread != null)
        {
            return;
        }

        _thread = new Thread(Run) { IsBackground = true, Name = "NDI buscador" };
        _thread.Start();
    }

    private void Run()
    {
        if (!NdiRuntime.Acquire())
        {
            // A null Problem, or one starting with "Falta", is reported as a missing runtime. Any
            // other problem is passed on as is.
            Changed?.Invoke([],
                (NdiRuntime.Problem ?? "Falta").StartsWith("Falta", StringComparison.Ordinal)
                    ? "Falta NDI Runtime (gratis): ndi.link/NDIRedistV6"
                    : "NDI no funciona: " + NdiRuntime.Problem);
            return;
        }

        nint finder = IntPtr.Zero;
        try
        {
            if (!NdiRuntime.CanReceive)
            {
                Changed?.Invoke([],
                    "El NDI Runtime instalado es muy viejo: instala el 6 (ndi.link/NDIRedistV6)");
                return;
            }

            finder = NdiRuntime.CreateFinder(_groups, _extraIps);
            if (finder == IntPtr.Zero)
            {
                Changed?.Invoke([], "NDI no pudo empezar a buscar fuentes");
                return;
            }

            EngineLog.Info("NDI: buscando fuentes en la red" +
                (string.IsNullOrWhiteSpace(_groups)
                    ? ""
                    : " (grupos: " + _groups + ")"));

            string[] last = [];
            // The empty list is announced first, so listeners drop any sources they showed before.
            Changed?.Invoke(last, null);

            while (!_stopping)
            {
                // Each wait lasts at most 1000 ms, which limits how long the loop takes to notice
                // Dispose.
                NdiRuntime.WaitForSources(finder, 1000);
                if (_stopping)
                {
                    break;
                }

                // Duplicates are removed and names sorted ignoring case, so the comparison below
                // fires Changed only when the set of names really changes.
                string[] current = [.. NdiRuntime.CurrentSources(finder).Select(s => s.Name).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)];
                if (!current.SequenceEqual(last))
                {
                    last = current;
                    Changed?.Invoke(current, null);
                }
            }
        }
        catch (Exception ex)
        {
            EngineLog.Error("NDI: falló la búsqueda de fuentes", ex);
            Changed?.Invoke([], "Falló la búsqueda de fuentes NDI");
        }
        finally
        {
            NdiRuntime.DestroyFinder(finder);
            NdiRuntime.Release();
        }
    }

    public void Dispose()
    {
        _stopping = true;
        Changed   = null;
    }
}
