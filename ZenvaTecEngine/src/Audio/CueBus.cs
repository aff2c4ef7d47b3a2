using NAudio.Wave;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// El bus de cue: una tarjeta aparte para la escucha del operador. Recibe la escucha previa que el
/// mezclador le entrega en cada bloque y suma lo suyo: el archivo que se revisa y sus propios pads.
/// </summary>
public sealed class CueBus : ISampleProvider, IDisposable
{
    /// <summary>La latencia de la tarjeta de cue, en milisegundos.</summary>
    private const int OutputLatencyMs = 50;

    private const int Rate = 48_000;

    /// <summary>Lo último que entregó el mezclador, en muestras estéreo intercaladas, a la espera
    /// de que la tarjeta de cue lo lea.</summary>
    private readonly object _ringSync = new();
    /// <summary>
    /// Rate * 2 floats hold one second of stereo.
    /// </summary>
    private readonly float[] _ring = new float[Rate * 2];
    private int _ringRead;
    private int _ringCount;

    /// <summary>Si la tarjeta de cue deja de leer, la cola no crece sin fin: por encima de 200 ms
    /// suelta lo más viejo hasta quedarse en 60 ms.</summary>
    private const int RingTrimAbove = 19_200;
    /// <summary>
    /// 19_200 floats are 9_600 frames (200 ms). 5_760 floats are 2_880 frames (60 ms).
    /// </summary>
    private const int RingTrimTo = 5_760;

    /// <summary>El archivo de la escucha previa.</summary>
    private CueFile? _file;
    private readonly object _fileSync = new();

    private ResilientOutput? _output;
    private float[] _scratch = new float[4096];
    private readonly LevelAccumulator _levels = new();

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    public bool IsAvailable => _output?.IsOpen == true;

    public string? DeviceName => _output?.DeviceName;

    /// <summary>El id de la tarjeta del cue.</summary>
    public string? DeviceId => _output?.DeviceId;

    public AudioLevels TakeLevels() => _levels.Take();

    public void Start(string deviceId)
    {
        // Start always stops first, dropping any queued pre-listen. A blank id leaves the cue off.
        Stop();
        if (string.IsNullOrWhiteSpace(deviceId))
            return;
        // La tarjeta del sistema solo sirve si no es la del aire.
        _output ??= new ResilientOutput("Cue", this, OutputLatencyMs,
            id => !string.Equals(id, AirDeviceId?.Invoke(), StringComparison.OrdinalIgnoreCase));
        _output.Open(deviceId);
    }

    public void Stop()
    {
        _output?.Close();
        // Emptying the queue keeps a restarted card from playing stale pre-listen.
        lock (_ringSync) _ringCount = 0;
    }

    /// <summary>El id de la tarjeta del aire, que el mezclador entrega.</summary>
    internal Func<string?>? AirDeviceId { get; set; }

    /// <summary>Lo escribe el callback del máster con la escucha previa del bloque.</summary>
    internal void WritePfl(ReadOnlySpan<float> block)
    {
        // With the cue card closed, nothing is queued.
        if (!IsAvailable)
            return;
        lock (_ringSync)
        {
            // Writes after the last queued sample, wrapping at the end of the ring.
            for (int i = 0, at = (_ringRead + _ringCount) % _ring.Length;
                 i < block.Length;
                 at = at + 1 == _ring.Length ? 0 : at + 1, i++)
                _ring[at] = block[i];
            _ringCount += block.Length;
            if (_ringCount > RingTrimAbove)
            {
                // The cut is kept even so left and right stay paired. With 19_680 queued the cut
                // is 13_920, leaving 5_760.
                int cut = (_ringCount - RingTrimTo) & ~1;
                _ringRead = (_ringRead + cut) % _ring.Length;
                _ringCount -= cut;
            }
        }
    }

    private void ReadPfl(Span<float> mix)
    {
        lock (_ringSync)
        {
            // On underrun only what is queued is added. The rest of the block stays silent.
            int take = Math.Min(_ringCount, mix.Length);
            for (int i = 0; i < take; i++)
            {
                mix[i] += _ring[_ringRead];
                _ringRead = _ringRead + 1 == _ring.Length ? 0 : _ringRead + 1;
            }
            _ringCount -= take;
        }
    }

    // --- El de Escucha previa ---

    /// <summary>El archivo de la escucha previa: lo oye solo el cue.</summary>
    public CueFile? File { get { lock (_fileSync) return _file; } }

    public CueFile Open(string path)
    {
        var file = new CueFile(path);
        CueFile? old;
        lock (_fileSync) { old = _file; _file = file; }
        // Disposed after the lock is released. A Read in progress holds _fileSync, so it finishes
        // with the old file before the swap happens.
        old?.Dispose();
        return file;
    }

    public void CloseFile()
    {
        CueFile? file;
        lock (_fileSync) { file = _file; _file = null; }
        file?.Dispose();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var mix = buffer.AsSpan(offset, count);
        mix.Clear();
        ReadPfl(mix);
        lock (_fileSync)
        {
            if (_file != null)
            {
                if (_scratch.Length < count) _scratch = new float[count];
                // Near the end the file returns fewer samples than asked, and only those are
                // added.
                int read = _file.Read(_scratch, count);
                for (int i = 0; i < read; i++)
                    mix[i] += _scratch[i];
            }
        }
        // Los pads propios del cue.
        Pads.MixInto(mix);

        // Ganancia del cue, recorte y medidor.
        float gain = Gain;
        float peakL = 0f, peakR = 0f;
        double sqL = 0, sqR = 0;
        for (int i = 0; i < count; i += 2)
        {
            float l = Math.Clamp(mix[i] * gain, -1f, 1f);
            float r = Math.Clamp(mix[i + 1] * gain, -1f, 1f);
            mix[i] = l; mix[i + 1] = r;
            sqL += l * l; sqR += r * r;
            // Pico por canal, en valor absoluto.
            if (l < 0f) l = -l;
            if (r < 0f) r = -r;
            if (l > peakL) peakL = l;
            if (r > peakR) peakR = r;
        }
        _levels.Add(peakL, peakR, sqL, sqR, count / 2);
        return count;
    }

    /// <summary>Los pads que suenan solo en el cue.</summary>
    public PadPlayer Pads { get; } = new();

    /// <summary>La ganancia del cue. En cero no se oye nada por su tarjeta.</summary>
    public float Gain { get; set; } = 1f;

    public void Dispose()
    {
        Stop();
        _output?.Dispose();
        CloseFile();
    }
}

/// <summary>
/// El archivo que se revisa en la escucha previa. Tiene su propia posición, que se puede mover, y
/// no tiene salida propia: suena por el bus de cue.
/// </summary>
public sealed class CueFile : IDisposable
{
    private readonly MediaFoundationReader _reader;
    private ISampleProvider _chain;
    private bool _disposed;
    private readonly object _sync = new();

    internal CueFile(string path)
    {
        Path = path;
        _reader = new MediaFoundationReader(path);
        Length = _reader.TotalTime;
        _chain = BuildChain();
    }

    public TimeSpan Length { get; }

    public string Path { get; }

    public TimeSpan Position
    {
        // After Dispose the position reads as zero.
        get { lock (_sync) return _disposed ? TimeSpan.Zero : _reader.CurrentTime; }
    }

    /// <summary>En pausa no entrega muestras.</summary>
    public bool Paused { get; set; }

    public bool Ended { get; private set; }

    /// <summary>Salto a una posición, limitada a la duración del archivo.</summary>
    public void Seek(TimeSpan position)
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            var clamped = position < TimeSpan.Zero ? TimeSpan.Zero
                        : position > Length ? Length
                        : position;
            _reader.CurrentTime = clamped;
            // Rebuilt after the seek so samples buffered by the old chain are not played.
            _chain = BuildChain();
            Ended = false;
        }
    }

    private ISampleProvider BuildChain()
    {
        ISampleProvider chain = _reader.ToSampleProvider();
        if (chain.WaveFormat.Channels == 1)
            chain = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(chain);
        else if (chain.WaveFormat.Channels > 2)
            chain = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider(
                new[] { chain }, 2);
        if (chain.WaveFormat.SampleRate != 48_000)
            chain = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(chain, 48_000);
        return chain;
    }

    internal int Read(float[] buffer, int count)
    {
        lock (_sync)
        {
            // When paused or ended, nothing is returned and the cue block is left unchanged.
            if (_disposed || Paused || Ended)
                return 0;
            int got = 0;
            try
            {
                // Loops because a provider may return fewer samples than asked. A read of zero
                // marks the end.
                while (got < count)
                {
                    int read = _chain.Read(buffer, got, count - got);
                    if (read <= 0)
                    {
                        Ended = true;
                        break;
                    }
                    got += read;
                }
            }
            catch (Exception ex)
            {
                EngineLog.Warn($"Escucha previa: no se pudo leer «{System.IO.Path.GetFileName(Path)}» ({ex.Message})");
                // A read error ends the file instead of escaping into the audio callback. Samples
                // already read are still returned.
                Ended = true;
            }
            return got;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // A second Dispose does nothing.
            if (_disposed)
                return;
            _disposed = true;
            _reader.Dispose();
        }
    }
}
