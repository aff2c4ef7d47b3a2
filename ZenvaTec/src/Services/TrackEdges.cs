using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZenvaTec.Services;

/// <summary>
/// Dónde empieza y dónde termina de verdad el sonido de cada pista, medido con FFmpeg en segundo
/// plano y guardado por ruta: el crossfade salta los silencios de los bordes y, con «mezclar por
/// nivel», cruza cuando la pista cae para no volver.
/// </summary>
public sealed class TrackEdges
{
    /// <summary>Por debajo de esto un tramo de 10 ms cuenta como silencio (dBFS).</summary>
    private const float SilenceDb = -50f;
    /// <summary>Muestras por segundo de la medición: mono a 8 kHz alcanza para niveles.</summary>
    private const int Rate = 8000;
    /// <summary>Tramo de medición: 10 ms.</summary>
    private const int WindowMs = 10;
    /// <summary>Cuánto del final se guarda para la caída de nivel (el cruce solo mira los últimos 26 s).</summary>
    private const int TailKeepMs = 30_000;
    private const int TimeoutMs = 120_000;

    private readonly Func<string?> _ffmpegPath;
    private readonly LoggingService _logger;
    /// <summary>Medido o fallido (null): ninguna de las dos se vuelve a medir.</summary>
    private readonly ConcurrentDictionary<string, TrackEdgeInfo?> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Una medición a la vez: no compite con lo que suena.</summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    public TrackEdges(Func<string?> ffmpegPath, LoggingService logger)
    {
        _ffmpegPath = ffmpegPath;
        _logger = logger;
    }

    /// <summary>Lo ya medido de esa pista, o null. Nunca espera.</summary>
    public TrackEdgeInfo? TryGet(string path)
        => !string.IsNullOrEmpty(path) && _cache.TryGetValue(path, out var info) ? info : null;

    /// <summary>Empieza a medir la pista en segundo plano si todavía no se midió.</summary>
    public void Prefetch(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains("://") || _cache.ContainsKey(path)) return;
        if (!_pending.TryAdd(path, 0)) return;
        _ = Task.Run(async () =>
        {
            await _one.WaitAsync().ConfigureAwait(false);
            try
            {
                // Sin FFmpeg no se anota nada: se mide cuando lo haya.
                if (!_cache.ContainsKey(path) && !string.IsNullOrEmpty(_ffmpegPath()))
                    _cache[path] = Measure(path);
            }
            finally
            {
                _one.Release();
                _pending.TryRemove(path, out _);
            }
        });
    }

    private TrackEdgeInfo? Measure(string path)
    {
        var ffmpeg = _ffmpegPath();
        if (!File.Exists(path)) return null;
        try
        {
            var psi = new ProcessStartInfo(ffmpeg!)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var a in new[] { "-nostdin", "-v", "error", "-i", path, "-vn", "-ac", "1", "-ar", Rate.ToString(), "-f", "f32le", "-" })
                psi.ArgumentList.Add(a);
            using var p = new Process { StartInfo = psi };
            if (!p.Start()) return null;
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            using var timeout = new Timer(_ => { try { p.Kill(entireProcessTree: true); } catch { } }, null, TimeoutMs, Timeout.Infinite);

            // Energía de cada tramo de 10 ms, en dB.
            const int perWindow = Rate * WindowMs / 1000;
            var levels = new List<float>();
            var stream = p.StandardOutput.BaseStream;
            var buffer = new byte[perWindow * 4 * 64];
            int carry = 0, inWindow = 0;
            double sum = 0;
            int read;
            while ((read = stream.Read(buffer, carry, buffer.Length - carry)) > 0)
            {
                int bytes = carry + read;
                int samples = bytes / 4;
                for (int i = 0; i < samples; i++)
                {
                    float s = BitConverter.ToSingle(buffer, i * 4);
                    sum += s * s;
                    if (++inWindow == perWindow)
                    {
                        levels.Add(ToDb(sum / perWindow));
                        sum = 0;
                        inWindow = 0;
                    }
                }
                // Lo que quedó de una muestra a medias pasa a la próxima lectura.
                carry = bytes - samples * 4;
                if (carry > 0) Buffer.BlockCopy(buffer, samples * 4, buffer, 0, carry);
            }
            if (inWindow > 0) levels.Add(ToDb(sum / inWindow));
            p.WaitForExit();
            if (p.ExitCode != 0 || levels.Count == 0)
            {
                _logger.Warn($"Bordes: FFmpeg no pudo medir «{Path.GetFileName(path)}»");
                return null;
            }
            return TrackEdgeInfo.From(levels, WindowMs, SilenceDb, TailKeepMs / WindowMs);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Bordes: no se pudo medir «{Path.GetFileName(path)}» ({ex.Message})");
            return null;
        }
    }

    private static float ToDb(double meanSquare) => meanSquare <= 1e-12 ? -120f : (float)(10 * Math.Log10(meanSquare));
}

/// <summary>Los bordes medidos de una pista.</summary>
public sealed class TrackEdgeInfo
{
    /// <summary>Silencio al principio, en ms.</summary>
    public long LeadSilenceMs { get; init; }

    /// <summary>Silencio al final, en ms.</summary>
    public long TrailSilenceMs { get; init; }

    private int _windowMs;
    /// <summary>El nivel de los últimos tramos, en dB, hasta el final de la pista.</summary>
    private float[] _tail = [];

    internal static TrackEdgeInfo From(List<float> levels, int windowMs, float silenceDb, int tailWindows)
    {
        int first = levels.FindIndex(l => l > silenceDb);
        int last = levels.FindLastIndex(l => l > silenceDb);
        // Todo silencio: no hay bordes que saltar.
        if (first < 0) return new TrackEdgeInfo { _windowMs = windowMs };
        int keep = Math.Min(tailWindows, levels.Count);
        return new TrackEdgeInfo
        {
            LeadSilenceMs = (long)first * windowMs,
            TrailSilenceMs = (long)(levels.Count - 1 - last) * windowMs,
            _windowMs = windowMs,
            _tail = levels.GetRange(levels.Count - keep, keep).ToArray(),
        };
    }

    /// <summary>
    /// Cuántos ms antes del final el nivel cae por debajo de <paramref name="levelDb"/> para no
    /// volver a subir. Null si no se sabe: no hay medición, o la pista no baja de ese nivel antes
    /// del final, o ya está por debajo en todo lo guardado.
    /// </summary>
    public long? DropBeforeEndMs(float levelDb)
    {
        int last = Array.FindLastIndex(_tail, l => l >= levelDb);
        if (last < 0 || last == _tail.Length - 1) return null;
        return (long)(_tail.Length - 1 - last) * _windowMs;
    }
}
