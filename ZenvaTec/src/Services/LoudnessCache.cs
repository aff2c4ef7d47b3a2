using System.IO;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>Medidas de sonoridad indexadas por ruta. Se cargan y se guardan mediante
/// <see cref="StorageService"/>; los cambios se escriben cada 30 s y al cerrar.</summary>
public sealed class LoudnessCache : IDisposable
{
    /// <summary>Tope de tamaño. Al pasarlo se quitan las entradas sin marcas usadas hace más tiempo.</summary>
    public const int MaxEntries = 30000;

    private readonly StorageService _storage;
    /// <summary>
    /// Paths that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, LoudnessEntry> _map = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly System.Threading.Timer _saveTimer;
    private bool _dirty;
    private int _version;

    /// <summary>Sube con cada cambio.</summary>
    public int Version => System.Threading.Volatile.Read(ref _version);

    public LoudnessCache(StorageService storage)
    {
        _storage = storage;
        // Entries with a blank path are dropped. If the stored list repeats a path, the later
        // entry wins.
        foreach (var e in storage.LoadLoudness())
            if (!string.IsNullOrWhiteSpace(e.Path)) _map[e.Path] = e;
        // Cada 30 s, si hubo cambios. El resto del tiempo Set solo marca _dirty (coste cero).
        _saveTimer = new System.Threading.Timer(_ => Flush(), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public int Count { get { lock (_sync) return _map.Count; } }

    public LoudnessEntry? Get(string path)
    {
        lock (_sync) return _map.TryGetValue(path, out var e) ? Copy(e) : null;
    }

    /// <summary>La medida, si está y corresponde a este archivo tal como está hoy en disco.</summary>
    public LoudnessEntry? GetValid(FileKey key)
    {
        lock (_sync)
        return _map.TryGetValue(key.Path, out var e) && e.IsMeasured && key.Matches(e.Size, e.WriteTicks)
            ? Copy(e) : null;
    }

    public bool HasMeasure(string path)
    {
        lock (_sync) return _map.TryGetValue(path, out var e) && e.IsMeasured;
    }

    public void SetMeasure(FileKey key, double i, double tp, double lra, bool partial)
    {
        lock (_sync)
        {
            var e = Entry(key.Path);
            e.Size = key.Size; e.WriteTicks = key.WriteTicks;
            e.I = i; e.TP = tp; e.LRA = lra; e.Partial = partial;
            e.MeasuredUtc = DateTime.UtcNow; e.LastUsedUtc = DateTime.UtcNow;
            Changed();
        }
    }

    /// <summary>El archivo cambió y la medida ya no sirve. No borra la línea: sus demás datos se conservan.</summary>
    public void Invalidate(string path)
    {
        lock (_sync)
        {
            // With no measure to clear there is no save and no Version bump.
            if (!_map.TryGetValue(path, out var e) || !e.IsMeasured) return;
            e.I = e.TP = e.LRA = null;
            e.Partial = false;
            e.MeasuredUtc = null;
            Changed();
        }
    }

    public void SetNoNormalize(string path, bool value)
    {
        lock (_sync) { Entry(path).NoNormalize = value; Changed(); }
    }

    public void SetContent(string path, ContentKind kind)
    {
        lock (_sync) { Entry(path).Content = kind; Changed(); }
    }

    public void Touch(string path)
    {
        // This marks the cache for saving but does not bump Version, so a use-time update alone is
        // not reported as a change.
        lock (_sync) { if (_map.TryGetValue(path, out var e)) { e.LastUsedUtc = DateTime.UtcNow; _dirty = true; } }
    }

    /// <summary>Borra la sonoridad de todas las medidas (las líneas con marcas se conservan, sin medida).
    /// Devuelve cuántas medidas había.</summary>
    public int ClearMeasures()
    {
        lock (_sync)
        {
            // This is counted before the removal below, so measures on entries removed there are
            // included in the result.
            int n = _map.Values.Count(e => e.IsMeasured);
            // Once its measure goes, an entry without marks has nothing left to keep, so it is
            // removed outright.
            foreach (var dead in _map.Where(kv => !kv.Value.HasMarks).Select(kv => kv.Key).ToList())
                _map.Remove(dead);
            foreach (var e in _map.Values)
            {
                e.I = e.TP = e.LRA = null;
                e.Partial = false;
                e.MeasuredUtc = null;
            }
            Changed();
            return n;
        }
    }

    public void Flush()
    {
        List<LoudnessEntry> snapshot;
        // The snapshot is taken under the lock and written outside it, so Set calls are not held
        // up by disk writes.
        lock (_sync)
        {
            if (!_dirty) return;
            _dirty = false;
            // Pruning happens only here, so between saves the map can grow past MaxEntries.
            Prune();
            snapshot = _map.Values.Select(Copy).ToList();
        }
        _storage.SaveLoudness(snapshot);
    }

    public void Dispose()
    {
        // Periodic saves stop before the final save.
        _saveTimer.Dispose();
        Flush();
    }

    private void Prune()
    {
        if (_map.Count <= MaxEntries) return;
        // Only entries without marks are removed, least recently used first. With 30,010 entries
        // the 10 oldest unmarked ones go. If marked entries alone exceed the cap, the map stays
        // above it.
        foreach (var dead in _map.Values.Where(e => !e.HasMarks)
            .OrderBy(e => e.LastUsedUtc).Take(_map.Count - MaxEntries).ToList())
            _map.Remove(dead.Path);
    }

    private LoudnessEntry Entry(string path)
    {
        if (!_map.TryGetValue(path, out var e)) _map[path] = e = new LoudnessEntry { Path = path, LastUsedUtc = DateTime.UtcNow };
        return e;
    }

    private void Changed() { _dirty = true; Interlocked.Increment(ref _version); }

    private static LoudnessEntry Copy(LoudnessEntry e) => e.Clone();
}
