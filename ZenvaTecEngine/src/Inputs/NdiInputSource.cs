using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NAudio.Dsp;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Engine.Output;
using ZenvaTec.Engine.Video;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Entrada NDI: recibe cualquier señal NDI de la red (otra ZenvaTec, OBS,
/// TriCaster, PTZ) por el NDI Runtime ya instalado — no trae DLL.
/// Cada entrada vive su propia vida: su receptor, su hilo, sus reintentos.
/// Una caída de la red, un NDI Runtime viejo o un programa cualquiera NO
/// tiran el resto del motor: la entrada entra en «Error» con su mensaje
/// y cuando vuelve a haber una señal decente, se recupera sola.
/// </summary>
public sealed class NdiInputSource : InputSource
{
    /// <summary>Texto para quien no tenga el runtime (arriba del mensaje corto).</summary>
    public const string NoRuntimeText = "Falta NDI Runtime (gratis): ndi.link/NDIRedistV6";

    /// <summary>
    /// The 3 s limit only marks the input as without signal; the receiver is kept until the 20 s
    /// limit below.
    /// </summary>
    private const int NoSignalMs = 3000;   // sin cuadros tanto → «sin señal»
    private const int RebuildMs = 20000;   // sin cuadros tanto → se rehace el receptor
    private const int TallyEveryMs = 250;  // cada cuánto se le dice el tally a la fuente

    // Tipos de cuadro que devuelve la captura de NDI.
    private const int FrameVideo = 1;
    private const int FrameAudio = 2;
    private const int FrameError = 4;

    // FourCC de NDI (los caracteres en orden de memoria).
    private const int FourCcUyvy = 0x59565955;  // UYVY
    private const int FourCcUyva = 0x41565955;  // UYVA
    private const int FourCcBgra = 0x41524742;  // BGRA
    private const int FourCcBgrx = 0x58524742;  // BGRX
    private const int FourCcNv12 = 0x3231564E;  // NV12
    private const int FourCcFltp = 0x70544C46;  // FLTp

    /// <summary>
    /// Called on the receive thread about every 250 ms, not on the caller's thread.
    /// </summary>
    private readonly Func<InputSource, (bool Program, bool Preview)> _tally;
    private Thread? _thread;
    private volatile bool _stopping;
    private long _framesReceived;
    private long _audioBlocks;

    public NdiInputSource(InputDefinition definition, VideoFormat format,
        Func<long> clockUs, Func<InputSource, (bool Program, bool Preview)> tally)
        : base(definition, format, clockUs)
        => _tally = tally;

    public string SourceName => Definition.Source.Trim();

    public override PlayPosition Position => State == InputState.Live
        ? new PlayPosition(0, 0, IsLive: true)
        : PlayPosition.None;

    public long FramesReceived => Interlocked.Read(ref _framesReceived);
    public long AudioBlocksReceived => Interlocked.Read(ref _audioBlocks);

    /// <summary>Último tally que se le dijo a la fuente.</summary>
    public (bool Program, bool Preview) TallySent { get; private set; }

    public override void Start()
    {
        // A second Start while the thread exists does nothing.
        if (_thread != null) return;
        _stopping = false;
        LastError = null;
        State = InputState.Starting;
        _thread = new(Run) { IsBackground = true, Name = $"NDI entrada ({Name})" };
        _thread.Start();
    }

    public override void Stop()
    {
        var t = _thread;
        if (t is null) return;
        // Run sees this flag within about 100 ms, because Capture and Pause both wait in 100 ms
        // steps.
        _stopping = true;          // el receptor se libera en la propia Run()
        t.Join(2000);
        _thread = null;
        State = InputState.Stopped;
    }

    public override void Dispose()
    {
        Stop();
        DisposeFrames();
    }

    private void Run()
    {
        // Sin runtime o con uno viejo, la entrada queda en «Error» con la
        // razón (y el enlace de descarga si falta) y el hilo termina.
        if (!NdiRuntime.Acquire())
        {
            // A null Problem is treated as a missing runtime, so the download text is shown.
            var missing = (NdiRuntime.Problem ?? "Falta").StartsWith("Falta", StringComparison.Ordinal);
            LastError = missing ? NoRuntimeText : "NDI no funciona: " + NdiRuntime.Problem;
            State = InputState.Error;
            EngineLog.Warn($"Entrada NDI «{Name}»: {LastError}");
            return;
        }

        try
        {
            if (!NdiRuntime.CanReceive)
            {
                Fail("El NDI Runtime instalado es muy viejo: instala el 6 (ndi.link/NDIRedistV6)");
                return;
            }

            if (SourceName.Length == 0)
            {
                Fail("Elige una fuente NDI (Editar entrada)");
                return;
            }

            // Each pass builds a new receiver. Receive returns on a lost connection or after 20 s
            // of silence, and the loop then connects again.
            while (!_stopping)
            {
                var (name, url) = Target();
                var receiver = NdiRuntime.CreateReceiver(name, url,
                    lowBandwidth: Definition.Quality == "proxy",
                    recvName: "ZenvaTec (" + Name + ")");
                if (receiver == IntPtr.Zero)
                {
                    NoSignal("NDI no pudo crear el receptor");
                    Pause(5000);
                    continue;
                }

                EngineLog.Info($"Entrada NDI «{Name}»: conectando a «{SourceName}»" +
                               (Definition.Quality == "proxy" ? " (calidad liviana)" : ""));
                try { Receive(receiver); }
                finally
                {
                    NdiRuntime.DestroyReceiver(receiver);
                    // Cleared so that UpdateTally on the next receiver sends the current tally
                    // again, unless that tally is all off.
                    TallySent = default;
                }
            }
        }
        catch (Exception ex)
        {
            // Los errores de la recepción NUNCA llegan al resto del motor:
            // esta entrada queda en «Error» y las demás siguen.
            Fail("Falló la recepción NDI: " + ex.Message);
            EngineLog.Error($"Entrada NDI «{Name}»: falló la recepción; la entrada se detiene (el resto sigue)", ex);
        }
        finally
        {
            NdiRuntime.Release();
            // El hilo siempre deja constancia de por qué terminó.
            EngineLog.Info($"Entrada NDI «{Name}» detenida · {FramesReceived} cuadros y {AudioBlocksReceived} bloques de audio recibidos");
        }
    }

    /// <summary>
    /// Resuelve la fuente a conectar: el campo «nombre exacto o dirección».
    /// Es una dirección (IP[:puerto]) → va directa, sin buscador. Es un
    /// nombre → se busca en la red y se conecta con el URL completo; lo que
    /// no aparezca en unos segundos, igual se intenta por nombre (puede
    /// estar caído — reintenta solo cuando aparezca).
    /// </summary>
    private (string? Name, string? Url) Target()
    {
        var source = SourceName;
        // An address skips the finder entirely.
        if (LooksLikeAddress(source)) return (null, source);
        // With no groups configured there is no search at all.
        if (string.IsNullOrWhiteSpace(Definition.NdiGroups)) return (source, null);

        var finder = NdiRuntime.CreateFinder(Definition.NdiGroups);
        if (finder == IntPtr.Zero) return (source, null);
        try
        {
            // At most 6 waits of 500 ms, so about 3 s before falling back to the plain name. Stop
            // ends the search early.
            for (var i = 0; i < 6 && !_stopping; i++)
            {
                NdiRuntime.WaitForSources(finder, 500);
                foreach (var s in NdiRuntime.CurrentSources(finder))
                    if (string.Equals(s.Name, source, StringComparison.OrdinalIgnoreCase))
                        return (s.Name, s.Url);
            }
            return (source, null);
        }
        finally { NdiRuntime.DestroyFinder(finder); }
    }

    /// <summary>
    /// ¿El campo es una dirección (host:puerto) o un nombre de fuente?
    /// Los nombres de fuente llevan espacios y paréntesis
    /// («PC (OBS Output 1)»); una dirección no.
    /// </summary>
    public static bool LooksLikeAddress(string source)
    {
        var colon = source.LastIndexOf(':');
        return colon > 0
               && !source.Contains(' ') && !source.Contains('(')
               && int.TryParse(source.AsSpan(colon + 1), out var port)
               && port is > 0 and < 65536;
    }

    // ------------------------------------------------------------------ recepción

    private unsafe void Receive(IntPtr receiver)
    {
        // The timers start at connection, so a source that never appears is reported after 3 s and
        // rebuilt after 20 s.
        var lastSignal = Environment.TickCount64;
        // Zero makes the first pass send the tally at once.
        long nextTally = 0;
        var signalOk = false;

        NdiRuntime.VideoFrameV2 v = default;
        NdiRuntime.AudioFrameV3 a = default;
        while (!_stopping)
        {
            // The 100 ms timeout keeps the loop turning without frames, so the timers and the
            // tally still advance.
            var kind = NdiRuntime.Capture(receiver, &v, &a, 100);
            var now = Environment.TickCount64;
            var got = false;

            if (kind == FrameVideo)
            {
                // The frame goes back to NDI even if the conversion throws.
                try { OnVideo(&v); }
                finally { NdiRuntime.FreeVideo(receiver, &v); }
                got = true;
            }
            else if (kind == FrameAudio)
            {
                try { OnAudio(&a); }
                finally { NdiRuntime.FreeAudio(receiver, &a); }
                got = true;
            }
            else if (kind == FrameError)
            {
                // La fuente se fue (cierre, reinicio): se vuelve a conectar.
                EngineLog.Warn($"Entrada NDI «{Name}»: la conexión con «{SourceName}» se cortó; se vuelve a conectar");
                NoSignal("Sin señal de " + SourceName);
                Pause(1000);
                return;
            }

            if (got) lastSignal = now;

            if (got && !signalOk)
            {
                signalOk = true;
                LastError = null;
                State = InputState.Live;
                EngineLog.Info($"Entrada NDI «{Name}»: recibiendo de «{SourceName}»");
            }
            else if (now - lastSignal > NoSignalMs && (signalOk || State == InputState.Starting))
            {
                if (signalOk) EngineLog.Warn($"Entrada NDI «{Name}»: sin señal de «{SourceName}» (reintenta sola)");
                else EngineLog.Warn($"Entrada NDI «{Name}»: «{SourceName}» no aparece en la red todavía (sigue buscando)");
                signalOk = false;
                NoSignal("Sin señal de " + SourceName);
            }

            // Returning here makes Run destroy this receiver and create a new one.
            if (now - lastSignal > RebuildMs)
            {
                EngineLog.Info($"Entrada NDI «{Name}»: se rehace el receptor de «{SourceName}»");
                return;
            }

            if (now >= nextTally)
            {
                nextTally = now + TallyEveryMs;
                UpdateTally(receiver);
            }
        }
    }

    /// <summary>
    /// Le dice a la fuente NDI si esta entrada está al aire o en previo.
    /// Solo al cambiar (o al reconectar).
    /// </summary>
    private void UpdateTally(IntPtr receiver)
    {
        var tally = _tally(this);
        // Only a change reaches the source, so the 250 ms polling sends nothing while the tally
        // holds steady.
        if (tally == TallySent) return;
        NdiRuntime.SetTally(receiver, program: tally.Program, preview: tally.Preview);
        TallySent = tally;
        EngineLog.Info($"Entrada NDI «{Name}»: tally a la fuente → {(tally.Program ? "PROGRAMA" : tally.Preview ? "PREVIO" : "apagado")}");
    }

    private void NoSignal(string message)
    {
        LastError = message;
        State = InputState.Error;
    }

    private void Pause(int ms)
    {
        // Sleeps in 100 ms steps so that Stop is seen quickly. A 5000 ms pause is 50 steps.
        for (var left = ms; left > 0 && !_stopping; left -= 100)
            Thread.Sleep(100);
    }

    public override bool HasAlpha
    {
        get
        {
            // Only BGRA frames can carry alpha. Converted UYVY and NV12 frames never do.
            lock (_frameSync) return _front is { Nv12: false, Alpha: true };
        }
    }

    public override (int Width, int Height) SourceSize
    {
        get
        {
            lock (_frameSync) return _front is { } f ? (f.Width, f.Height) : base.SourceSize;
        }
    }

    private unsafe void OnVideo(NdiRuntime.VideoFrameV2* f)
    {
        // An odd width is rounded down, for example 1921 to 1920.
        var w = f->XRes & ~1; // UYVY necesita ancho par
        var h = f->YRes;
        var code = f->FourCc;
        var stride = f->LineStrideInBytes;
        if (w <= 0 || h <= 0 || f->Data == IntPtr.Zero) return;

        var src = (byte*)f->Data;
        var interlaced = f->FrameFormatType == 0; // 0 = entrelazado (dos campos en el cuadro)

        NdiFrame frame;
        if (code == FourCcUyvy || code == FourCcUyva)
        {
            frame = Back(nv12: true, w, h);
            UyvyToNv12.Convert(src, stride, w, h, interlaced: interlaced,
                (byte*)frame.Data, (byte*)frame.Data + frame.Pitch * frame.Lines, frame.Pitch);
            frame.Alpha = false;
        }
        else if (code == FourCcBgra || code == FourCcBgrx)
        {
            frame = Back(nv12: false, w, h);
            // BGRX never has alpha, and BGRA only has it when the definition asks for it. Alpha
            // frames are stored premultiplied.
            var hasAlpha = code == FourCcBgra && Definition.UseAlpha;
            if (hasAlpha)
                UyvyToNv12.PremultiplyCopy(src, stride, w, h, (byte*)frame.Data);
            else
                UyvyToNv12.CopyRows(src, stride, w * 4, h, (byte*)frame.Data, w * 4);
            frame.Alpha = hasAlpha;
        }
        else if (code == FourCcNv12)
        {
            frame = Back(nv12: true, w, h);
            var dst = (byte*)frame.Data;
            UyvyToNv12.CopyRows(src, stride, w, h, dst, frame.Pitch);
            // The source UV plane starts at stride × h and has (h + 1) / 2 rows, for example 540
            // rows for 1080.
            UyvyToNv12.CopyRows(src + (long)stride * h, stride, w, (h + 1) / 2, dst + frame.Pitch * frame.Lines, frame.Pitch);
            frame.Alpha = false;
        }
        else
        {
            // Warns once per new format code. Codes that alternate will warn again each time.
            if (_unsupportedFourCc != code)
            {
                _unsupportedFourCc = code;
                EngineLog.Warn($"Entrada NDI «{Name}»: formato de imagen 0x{code:X8} no soportado; se espera UYVY o BGRA");
            }
            return;
        }

        // The swap happens under the lock so that readers never see a half-written frame. The old
        // front becomes the next back buffer, and _sequence marks a new frame.
        lock (_frameSync)
        {
            var previous = _front;
            _front = frame;
            _back = previous;
            _sequence++;
        }
        if (Interlocked.Increment(ref _framesReceived) == 1)
            EngineLog.Info($"Entrada NDI «{Name}»: primer cuadro {w}x{h} {(frame.Nv12 ? "UYVY→NV12" : frame.Alpha ? "BGRA con transparencia" : "BGRA")}" +
                           (interlaced ? ", entrelazado" : "") +
                           $", {f->FrameRateN}/{Math.Max(1, f->FrameRateD)} cps");
    }

    private NdiFrame Back(bool nv12, int width, int height)
    {
        var back = _back;
        // The buffer is reused only when kind and size match. Otherwise it is freed and
        // reallocated.
        if (back is not null && back.Nv12 == nv12 && back.Width == width && back.Height == height)
            return back;
        back?.Dispose();
        return _back = new NdiFrame(nv12, width, height);
    }

    private readonly object _frameSync = new();
    private readonly Nv12Converter _converter = new();
    private FrameBuffer? _converted;     // el cuadro NV12 ya convertido para la compositora
    private long _convertedSeq = -1;     // ...y el cuadro del que salió
    private int _unsupportedFourCc;

    public override bool UploadFrame(IFrameUploader uploader)
    {
        // The lock keeps the receive thread from swapping the front frame during the upload.
        lock (_frameSync)
        {
            if (_front is not { } f) return false;
            if (f.Nv12)
                uploader.UploadNv12(_sequence, f.Data, f.Data + f.Pitch * f.Lines,
                                    f.Pitch, f.Width, f.Height);
            else
                uploader.UploadBgra(_sequence, f.Data, f.Width * 4, f.Width, f.Height);
            return true;
        }
    }

    public override unsafe bool TryCopyFrame(FrameBuffer dest)
    {
        lock (_frameSync)
        {
            if (_front is not { } f) return false;
            if (f.Nv12)
            {
                // NV12: se convierte UNA vez por cuadro recibido al cuadro compartido
                if (_converted is null || _converted.Width != dest.Width || _converted.Height != dest.Height)
                {
                    _converted?.Dispose();
                    _converted = new FrameBuffer(dest.Width, dest.Height);
                    _convertedSeq = -1;
                }
                if (_convertedSeq != _sequence)
                {
                    var src = (byte*)f.Data;
                    _converter.Convert(src, src + f.Pitch * f.Lines, f.Pitch, f.Width, f.Height, _converted);
                    _convertedSeq = _sequence;
                }
                dest.CopyFrom(_converted);
            }
            else if (f.Width == dest.Width && f.Height == dest.Height)
                FrameOps.CopyCentered(f.Data, f.Width, f.Height, f.Width * 4, dest);
            else
                FrameOps.ScaleCentered(f.Data, f.Width, f.Height, f.Width * 4, dest);
            // Stamped with the read time, not the receive time.
            dest.TimestampUs = ClockUs();
            return true;
        }
    }

    protected override void OnFormatChanged()
    {
        // Forces the next read to convert again.
        lock (_frameSync) _convertedSeq = -1;
    }

    private void DisposeFrames()
    {
        lock (_frameSync)
        {
            _front?.Dispose();
            _back?.Dispose();
            _front = _back = null;
            _converted?.Dispose();
            _converted = null;
        }
    }

    private NdiFrame? _front, _back;
    private long _sequence;

    // ------------------------------------------------------------------ audio

    private WdlResampler? _resampler;
    private int _resamplerRate;
    private float[] _stereo = [];
    private float[] _resampled = [];
    private long _nextPts = -1;

    private bool _warnedAudioFormat;

    /// <summary>Adelanto con el que se sella el audio respecto del reloj.</summary>
    private const long LeadUs = 90_000;

    private unsafe void OnAudio(NdiRuntime.AudioFrameV3* a)
    {
        var channels = a->Channels;
        var samples = a->Samples;
        var rate = a->SampleRate;
        if (channels <= 0 || samples <= 0 || rate <= 0 || a->Data == IntPtr.Zero) return;
        // FLTp = float de 32 bits planar. Cualquier otro formato se avisa
        // una vez y se ignora, nunca revienta.
        if (a->FourCc != FourCcFltp)
        {
            if (!_warnedAudioFormat)
                EngineLog.Warn($"Entrada NDI «{Name}»: audio en formato 0x{a->FourCc:X8}, se espera float planar");
            // Set after the first warning, so the message appears only once.
            _warnedAudioFormat = true;
            return;
        }

        // Se entrelaza a estéreo; un canal solo se duplica a L y R.
        var stereo = samples * 2;
        // The buffer only grows and is reused between blocks.
        if (_stereo.Length < stereo) _stereo = new float[stereo];
        var ch0 = (float*)a->Data;
        // Mono is copied to both sides. With more than two channels, only the first two are used.
        var ch1 = channels > 1 ? (float*)((byte*)a->Data + a->ChannelStrideInBytes) : ch0;
        for (var i = 0; i < samples; i++)
        {
            _stereo[2 * i] = ch0[i];
            _stereo[2 * i + 1] = ch1[i];
        }

        ReadOnlySpan<float> pcm = _stereo.AsSpan(0, stereo);
        if (rate != 48_000) pcm = Resample(rate, samples);
        // The resampler can return no frames for a block it is still buffering.
        if (pcm.Length == 0) return;

        var pts = ClockUs() + LeadUs;
        // Audio stays contiguous while the running timestamp is within 40 ms of clock + 90 ms.
        // Past that it snaps back to the clock.
        if (_nextPts < 0 || Math.Abs(_nextPts - pts) > 40_000) _nextPts = pts;
        Audio.Enqueue(_nextPts, pcm);
        // Integer duration: 1024 frames give 21 333 µs. The truncation drifts slowly until the 40
        // ms snap.
        _nextPts += pcm.Length / 2 * 1_000_000L / 48_000;

        if (Interlocked.Increment(ref _audioBlocks) == 1)
            EngineLog.Info($"Entrada NDI «{Name}»: primer audio {rate} Hz, {channels} canal(es)" +
                           (rate != 48_000 ? " (se remuestrea a 48 kHz)" : ""));
    }

    private ReadOnlySpan<float> Resample(int rate, int samples)
    {
        // A new rate replaces the resampler and drops whatever it had buffered.
        if (_resampler is null || _resamplerRate != rate)
        {
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 2, false, 64, 32);
            _resampler.SetFilterParms();
            // Feed mode: the input count is given and the output count varies.
            _resampler.SetFeedMode(true);
            _resampler.SetRates(rate, 48_000);
            _resamplerRate = rate;
        }

        var avail = _resampler.ResamplePrepare(samples, 2, out var input, out var inOffset);
        // Input beyond what the resampler accepts is dropped.
        Array.Copy(_stereo, 0, input, inOffset, Math.Min(avail, samples) * 2);
        // Room for the converted count plus slack: 1024 frames at 44 100 Hz give 1114 + 64 = 1178.
        var maxOut = samples * 48_000 / rate + 64;
        if (_resampled.Length < maxOut * 2) _resampled = new float[maxOut * 2];
        var outFrames = _resampler.ResampleOut(_resampled, 0, Math.Min(avail, samples), maxOut, 2);
        return _resampled.AsSpan(0, outFrames * 2);
    }

    /// <summary>Cuadro recibido en memoria nativa: NV12 (Y y luego UV) o BGRA.</summary>
    private sealed class NdiFrame : IDisposable
    {
        public unsafe NdiFrame(bool nv12, int width, int height)
        {
            Nv12 = nv12;
            Width = width;
            Height = height;
            Pitch = nv12 ? UyvyToNv12.PitchFor(width) : width * 4;
            // Rounds up to even: 1081 becomes 1082, so the UV plane has whole rows.
            Lines = height + 1 & ~1;
            // BGRA gets 64 spare bytes. The memory starts zeroed, so rows that are never written
            // stay zero.
            var len = nv12 ? UyvyToNv12.BytesFor(width, height) : width * 4 * height + 64;
            Data = (IntPtr)NativeMemory.AllocZeroed((nuint)len);
        }

        public bool Nv12 { get; }
        public int Width { get; }
        public int Height { get; }
        public int Pitch { get; }
        public int Lines { get; }
        public bool Alpha { get; set; }
        public IntPtr Data { get; private set; }

        public unsafe void Dispose()
        {
            // Safe to call twice: the second call does nothing.
            if (Data == IntPtr.Zero) return;
            NativeMemory.Free((void*)Data);
            Data = IntPtr.Zero;
        }
    }
}
