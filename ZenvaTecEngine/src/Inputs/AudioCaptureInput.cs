using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Entrada de micrófono o de línea: captura WASAPI del dispositivo cuyo id guarda
/// <see cref="InputDefinition.Source"/>, pasada a 48 kHz estéreo float y encolada con el reloj
/// del motor, como el audio de NDI. Sin imagen.
/// </summary>
public sealed class AudioCaptureInput : InputSource
{
    /// <summary>Adelanto con el que se sella el audio respecto del reloj.</summary>
    private const long LeadUs = 90_000;

    private WasapiCapture? _capture;
    private WaveFormat? _format;

    private WdlResampler? _resampler;
    private int _resamplerRate;
    private float[] _stereo = [];
    private float[] _resampled = [];
    private long _nextPts = -1;
    private bool _warnedFormat;

    public AudioCaptureInput(InputDefinition definition, VideoFormat format, Func<long> clockUs)
        : base(definition, format, clockUs)
    {
    }

    /// <summary>Micrófonos y entradas de línea activos (id del dispositivo, nombre para la lista).</summary>
    public static IReadOnlyList<(string Id, string Name)> Devices()
    {
        var list = new List<(string Id, string Name)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                list.Add((device.ID, device.FriendlyName));
        }
        catch (Exception ex)
        {
            // Whatever was listed before the failure is still returned.
            EngineLog.Error("No se pudieron listar los micrófonos", ex);
        }
        return list;
    }

    public override bool HasVideo => false;

    public override bool TryCopyFrame(FrameBuffer dest) => false;

    public override void Start()
    {
        if (_capture is not null) return;
        LastError = null;
        State = InputState.Starting;
        WasapiCapture? capture = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(Definition.Source);
            if (device.State != DeviceState.Active)
            {
                Fail("El micrófono no está conectado o está desactivado en Windows");
                EngineLog.Warn($"Entrada «{Name}»: {LastError}");
                return;
            }
            // Shared mode in the device's mix format; 20 ms blocks.
            capture = new WasapiCapture(device, true, 20);
            _format = capture.WaveFormat is WaveFormatExtensible x ? x.ToStandardWaveFormat() : capture.WaveFormat;
            _nextPts = -1;
            capture.DataAvailable += OnData;
            capture.RecordingStopped += OnStopped;
            capture.StartRecording();
            _capture = capture;
            State = InputState.Live;
            EngineLog.Info($"Entrada «{Name}»: capturando de «{device.FriendlyName}» ({_format.SampleRate} Hz, {_format.Channels} canal(es))");
        }
        catch (Exception ex)
        {
            try { capture?.Dispose(); } catch { }
            Fail("No se pudo abrir el micrófono: " + ex.Message);
            EngineLog.Warn($"Entrada «{Name}»: {LastError}");
        }
    }

    public override void Stop()
    {
        var capture = Interlocked.Exchange(ref _capture, null);
        if (capture is not null)
        {
            // Unhooked first, so stopping on purpose is not reported as a loss.
            capture.RecordingStopped -= OnStopped;
            capture.DataAvailable -= OnData;
            try { capture.StopRecording(); } catch { }
            try { capture.Dispose(); } catch { }
        }
        Audio.Flush();
        State = InputState.Stopped;
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // Only a stop with an error (the device unplugged) reaches here as a failure.
        if (e.Exception is null) return;
        Fail("El micrófono dejó de responder: " + e.Exception.Message);
        EngineLog.Warn($"Entrada «{Name}»: {LastError}");
    }

    /// <summary>On the capture thread: one block in the mix format, to 48 kHz stereo float.</summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        var format = _format;
        if (format is null || e.BytesRecorded <= 0) return;
        int channels = format.Channels;
        int rate = format.SampleRate;
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
        bool isPcm16 = format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16;
        if (channels <= 0 || rate <= 0 || !(isFloat || isPcm16))
        {
            if (!_warnedFormat)
                EngineLog.Warn($"Entrada «{Name}»: el micrófono entrega {format}; se espera float de 32 bits o PCM de 16 bits");
            _warnedFormat = true;
            return;
        }

        int bytesPerSample = format.BitsPerSample / 8;
        int samples = e.BytesRecorded / (bytesPerSample * channels);
        if (samples <= 0) return;

        // Se entrelaza a estéreo; un canal solo se duplica a L y R, y de más de dos se usan los dos primeros.
        var stereo = samples * 2;
        if (_stereo.Length < stereo) _stereo = new float[stereo];
        var data = e.Buffer.AsSpan(0, samples * channels * bytesPerSample);
        int right = channels > 1 ? 1 : 0;
        if (isFloat)
        {
            var f = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(data);
            for (var i = 0; i < samples; i++)
            {
                _stereo[2 * i] = f[i * channels];
                _stereo[2 * i + 1] = f[i * channels + right];
            }
        }
        else
        {
            var s = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(data);
            for (var i = 0; i < samples; i++)
            {
                _stereo[2 * i] = s[i * channels] / 32768f;
                _stereo[2 * i + 1] = s[i * channels + right] / 32768f;
            }
        }

        ReadOnlySpan<float> pcm = _stereo.AsSpan(0, stereo);
        if (rate != 48_000) pcm = Resample(rate, samples);
        if (pcm.Length == 0) return;

        // The same lead and snap as NDI audio: contiguous while within 40 ms of clock + 90 ms.
        var pts = ClockUs() + LeadUs;
        if (_nextPts < 0 || Math.Abs(_nextPts - pts) > 40_000) _nextPts = pts;
        Audio.Enqueue(_nextPts, pcm);
        _nextPts += pcm.Length / 2 * 1_000_000L / 48_000;
    }

    private ReadOnlySpan<float> Resample(int rate, int samples)
    {
        if (_resampler is null || _resamplerRate != rate)
        {
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 2, false, 64, 32);
            _resampler.SetFilterParms();
            _resampler.SetFeedMode(true);
            _resampler.SetRates(rate, 48_000);
            _resamplerRate = rate;
        }

        var avail = _resampler.ResamplePrepare(samples, 2, out var input, out var inOffset);
        Array.Copy(_stereo, 0, input, inOffset, Math.Min(avail, samples) * 2);
        var maxOut = samples * 48_000 / rate + 64;
        if (_resampled.Length < maxOut * 2) _resampled = new float[maxOut * 2];
        var outFrames = _resampler.ResampleOut(_resampled, 0, Math.Min(avail, samples), maxOut, 2);
        return _resampled.AsSpan(0, outFrames * 2);
    }
}
