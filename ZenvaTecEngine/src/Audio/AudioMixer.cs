using NAudio.Wave;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// La mezcla del programa. Las fuentes con audio propio se suman a 48 kHz en float estéreo y la
/// música baja bajo la voz. Los pads se suman al final. El máster aplica ganancia y recorte y sale
/// por su tarjeta. Cada bloque mezclado se entrega a quien escuche Mixed.
/// </summary>
public sealed class AudioMixer : ISampleProvider, IPcmTap, IDisposable
{
    /// <summary>Cuánto se adelanta la lectura de las fuentes frente al reloj, en milisegundos.</summary>
    private const int OutputLatencyMs = 60;

    /// <summary>La botonera del operador: música y efectos que se suman al final de la mezcla.</summary>
    public PadPlayer Pads { get; } = new();

    /// <summary>El bus de cue: una segunda tarjeta con la escucha previa. Si su tarjeta no está,
    /// no hay salida de cue.</summary>
    public CueBus Cue { get; } = new();

    /// <summary>El analizador que recibe cada bloque del programa antes de la ganancia del máster.</summary>
    public SpectrumTap Spectrum { get; } = new();

    private readonly Func<long> _clockUs;
    private readonly Func<IReadOnlyList<InputSource>> _inputs;
    private readonly Func<InputSource, float> _programWeight;
    private ResilientOutput? _output;
    private int _holdFrames;
    /// <summary>El búfer de trabajo por fuente. Empieza con 4096 muestras y crece si un callback
    /// pide más.</summary>
    private float[] _scratch = new float[4096];
    /// <summary>La escucha previa del bloque. Solo se usa mientras la tarjeta de cue está abierta.</summary>
    private float[] _pflScratch = new float[4096];
    private readonly LevelAccumulator _master = new();
    private readonly LevelAccumulator _program = new();

    public AudioMixer(
        Func<long> clockUs,
        Func<IReadOnlyList<InputSource>> inputs,
        Func<InputSource, float> programWeight)
    {
        _clockUs = clockUs;
        _inputs = inputs;
        _programWeight = programWeight;
        // The cue bus asks for the master card's id at every check, so it still refuses that card
        // if the master opens or changes card later.
        Cue.AirDeviceId = () => _output?.DeviceId;
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    /// <summary>Multiplica la mezcla del máster antes del recorte: el fader del operador.</summary>
    public float MasterGain { get; set; } = 1f;

    /// <summary>Silencia el máster sin tocar MasterGain.</summary>
    public bool MasterMuted { get; set; }

    /// <summary>
    /// Compared with the louder channel's RMS that MixInput returns for a ducking source. Above it,
    /// that source counts as talking in this block.
    /// </summary>
    public float TalkThreshold { get; set; }
            = 0.0056f;

    /// <summary>Ducking de la música. Cuando una fuente que ducka supera el umbral, la música baja
    /// a DuckGain y se queda así DuckHoldMs después de que la voz calla. La ganancia se acerca a su
    /// destino de forma exponencial: con DuckAttackMs al bajar y con DuckReleaseMs al subir.</summary>
    public float DuckAttackMs { get; set; } = 150;
    public int DuckHoldMs { get; set; } = 500;
    public float DuckReleaseMs { get; set; } = 600;
    public float DuckGain { get; set; } = 0.25f;
    private float _duck = 1f;

    /// <summary>El botón de bajar la música a mano: actúa igual que el ducking de la voz.</summary>
    public bool ManualDuck { get; set; }

    /// <summary>Hay duckeo de la música en curso.</summary>
    public bool IsDucking => _duck < 0.95f;

    /// <summary>Cada bloque del máster ya mezclado, después de la ganancia y del recorte.</summary>
    public event Action<float[], int, int>? Mixed;

    public string? OutputDeviceName => _output?.DeviceName;

    /// <summary>El id de la tarjeta del máster.</summary>
    public string? OutputDeviceId => _output?.DeviceId;

    /// <summary>La tarjeta del máster está abierta.</summary>
    public bool IsRunning => _output?.IsOpen == true;

    public void Start(string? deviceId = null)
    {
        // El máster puede caer a la tarjeta del sistema.
        _output ??= new ResilientOutput("Salida del máster", this, OutputLatencyMs, _ => true);
        _output.Open(deviceId);
    }

    public void Stop() => _output?.Close();

    public int Read(float[] buffer, int offset, int count)
    {
        var mix = buffer.AsSpan(offset, count);
        mix.Clear();
        // The scratch buffers only grow, so the callback allocates only when a block larger than
        // any before arrives.
        if (_scratch.Length < count)
            _scratch = new float[count];
        var temp = _scratch.AsSpan(0, count);
        // Sources are read ahead of the clock, in microseconds: a clock of 1_000_000 gives a
        // playhead of 1_060_000.
        var playhead = _clockUs() + OutputLatencyMs * 1000L;
        if (_pflScratch.Length < count)
            _pflScratch = new float[count];
        // With the cue card closed the span is empty and the Clear does nothing. Every pfl.Length
        // == count check below then skips the pre-listen.
        var pfl = Cue.IsAvailable ? _pflScratch.AsSpan(0, count) : Span<float>.Empty;
        pfl.Clear();
        _pflAny = false;
        var inputs = _inputs();
        // Interleaved stereo: 960 floats are 480 frames, which is 10 ms at 48 kHz.
        int frames = count / 2;
        bool talking = false;
        // Cada mezcla-menos empieza su bloque.
        foreach (var input in inputs)
            input.MixMinus?.BeginBlock(count);

        // Primero las fuentes que duckan: su nivel decide el ducking de las demás.
        foreach (var input in inputs)
            if (input.HasAudio && input.Definition.DucksMusic && InMaster(input))
                talking |= MixInput(input, mix, temp, pfl, playhead, 1f) > TalkThreshold;
        // Updated between the two passes, so the talk level measured in this block already lowers
        // the music of this same block.
        UpdateDuck(talking || ManualDuck || Pads.IsDucking, frames);
        // Microphones that don't duck others are never ducked themselves.
        foreach (var input in inputs)
            if (input.HasAudio && !input.Definition.DucksMusic && InMaster(input))
                MixInput(input, mix, temp, pfl, playhead,
                         input.Kind == InputKind.Microphone ? 1f : _duck);
        // A source kept out of the master by an Aux that is not in the air goes only through
        // MixAux.
        foreach (var input in inputs)
        {
            var aux = input.Aux;
            if (aux != null && !aux.InAir)
                MixAux(input, aux, temp, pfl, playhead);
        }
        if (_pflAny)
            Cue.WritePfl(pfl);
        // Pads go in before the spectrum tap and the mix-minus sends, so both include them.
        Pads.MixInto(mix);
        Spectrum.Write(mix);
        // Cada mezcla-menos recibe el bloque antes de la ganancia del máster.
        foreach (var input in inputs)
            input.MixMinus?.Send(mix);

        float gain = MasterMuted ? 0f : MasterGain;
        float peakL = 0f, peakR = 0f;
        // ms is the master after gain and clipping. os is the program before gain, so the program
        // meter still moves with the master muted or the fader down. The program meter gets no
        // peaks.
        double msL = 0, msR = 0, osL = 0, osR = 0;
        for (int i = 0; i < count; i += 2)
        {
            osL += mix[i] * mix[i];
            osR += mix[i + 1] * mix[i + 1];
            // Hard clip: a sample of 0.8 with gain 1.5 becomes 1.0.
            float l = Math.Clamp(mix[i] * gain, -1f, 1f);
            float r = Math.Clamp(mix[i + 1] * gain, -1f, 1f);
            mix[i] = l;
            mix[i + 1] = r;
            msL += l * l;
            msR += r * r;
            // Pico por canal, en valor absoluto.
            if (l < 0f)
                l = -l;
            if (r < 0f)
                r = -r;
            if (l > peakL)
                peakL = l;
            if (r > peakR)
                peakR = r;
        }
        _master.Add(peakL, peakR, msL, msR, count / 2);
        _program.Add(0f, 0f, osL, osR, count / 2);
        // Listeners get the master after gain and clipping, in the same buffer the card plays.
        Mixed?.Invoke(buffer, offset, count);
        return count;
    }

    /// <param name="frames">La longitud del bloque, para medir los tiempos del ducking en muestras.
    /// La ganancia se acerca a su destino de forma exponencial: con el Attack al bajar y con el
    /// Release al subir.</param>
    private void UpdateDuck(bool talking, int frames)
    {
        // Talking reloads the hold. 500 ms is 24_000 frames, so with 480-frame blocks the music
        // stays down for 50 blocks after the voice stops.
        _holdFrames = talking ? 48_000 * Math.Max(0, DuckHoldMs) / 1000
                              : Math.Max(0, _holdFrames - frames);
        // While talking the target is DuckGain even if DuckHoldMs is zero.
        float target = _holdFrames > 0 || talking ? DuckGain : 1f;
        float ms = frames * 1000f / 48_000f;
        // Each block closes the fraction ms/time of the remaining gap, capped at 1 so it never
        // overshoots. A 10 ms block with a 150 ms attack closes a fifteenth of the gap. Times
        // under 1 ms count as 1.
        float rate = ms / Math.Max(1f, target < _duck ? DuckAttackMs : DuckReleaseMs);
        _duck += (target - _duck) * Math.Min(1f, rate);
    }

    /// <summary>Alguna fuente escribió en la escucha previa en este bloque.</summary>
    private bool _pflAny;

    /// <summary>Suma una fuente al bus y acumula su medidor. Devuelve su nivel RMS, que decide el
    /// ducking.</summary>
    private float MixInput(InputSource input, Span<float> mix, Span<float> temp, Span<float> pfl,
                           long playhead, float duck)
    {
        int count = mix.Length;
        int frames = count / 2;
        bool audible = input.ReadAudio(temp, playhead);
        // The pre-listen takes the source as read, before its gain, mute and ducking.
        if (audible && input.Cue && pfl.Length == count)
        {
            for (int i = 0; i < count; i++)
                pfl[i] += temp[i];
            _pflAny = true;
        }
        // El volumen va en rampa desde el del bloque anterior hasta el nuevo destino.
        float target = input.Muted ? 0f
            : input.Gain * duck * (input.AudioFollowsVideo ? _programWeight(input) : 1f);
        float applied = input.AppliedGain;
        // Stored before the early return, so after a silent block the next ramp starts from this
        // target.
        input.AppliedGain = target;
        var aux = input.Aux is { HasTap: true } ? input.Aux : null;
        // A source that is silent, or held at zero gain, adds nothing to the mix and meters as
        // silence.
        if (!audible || (target == 0f && applied == 0f))
        {
            input.Levels.Add(0, 0, 0, 0, frames);
            if (aux != null)
            {
                temp.Clear();
                // temp is a view of _scratch from index 0, so the tap receives this cleared block.
                aux.RaiseMixed(_scratch, 0, count);
            }
            return 0f;
        }

        // Linear ramp over the block. Going from 0 to 1 over 480 frames adds 1/480 per frame, so
        // the next block starts at the target with no jump.
        float step = (target - applied) / frames;
        float g = applied;
        // Pico y energía por canal.
        float peakL = 0f, peakR = 0f;
        double sqL = 0, sqR = 0;
        // La parte de esta fuente en su mezcla-menos, si el tamaño coincide.
        var mm = input.MixMinus;
        // The mix-minus contribution is written only when its length matches this block. Otherwise
        // it is left as it is.
        Span<float> contribution = mm is { Contribution.Length: var len } && len == count ? mm.Contribution : [];
        for (int i = 0, n = 0; i < count; i += 2, n++)
        {
            float l = temp[i] * g, r = temp[i + 1] * g;
            mix[i] += l;
            mix[i + 1] += r;
            // temp keeps the gained signal, which is what the Aux tap receives.
            temp[i] = l;
            temp[i + 1] = r;
            if (contribution.Length != 0)
            {
                contribution[i] = l;
                contribution[i + 1] = r;
            }
            sqL += l * l; sqR += r * r;
            if (l < 0f)
                l = -l;
            if (r < 0f)
                r = -r;
            if (l > peakL)
                peakL = l;
            if (r > peakR)
                peakR = r;

            g += step;
        }

        input.Levels.Add(peakL, peakR, sqL, sqR, frames);
        aux?.RaiseMixed(_scratch, 0, count);
        // The louder channel's RMS: sqL = 4.8 over 480 frames gives sqrt(0.01) = 0.1.
        return (float)Math.Sqrt(Math.Max(sqL, sqR) / frames);
    }

    /// <summary>Una fuente va al máster si no tiene Aux o si su Aux está en el aire.</summary>
    private static bool InMaster(InputSource input) => input.Aux is null or { InAir: true };

    /// <summary>Lleva una fuente por su Aux: con su propio volumen, sin el del máster ni el ducking.
    /// Si el Aux va al cue o tiene su CUE encendido, la suma a la escucha previa.</summary>
    private void MixAux(InputSource input, AuxRoute aux, Span<float> temp, Span<float> pfl, long playhead)
    {
        int count = temp.Length;
        int frames = count / 2;
        // While the Aux card is still open, as during its delayed close, AuxOutput reads and
        // meters the source. Reading it here as well would take its audio twice, so its CUE takes
        // what the card played.
        if (aux.Target == AuxTarget.Output && aux.OutputOpen)
        {
            if (input.Cue && pfl.Length == count && aux.CueFeed.Read(temp, playhead))
            {
                for (int i = 0; i < count; i++)
                    pfl[i] += temp[i];
                _pflAny = true;
            }
            return;
        }
        // Only an active Aux to Cue or Streaming is processed here. A Streaming Aux reaches only
        // its Mixed listeners.
        if (!(aux.Active && aux.Target is AuxTarget.Cue or AuxTarget.Streaming))
        {
            if (aux.Target != AuxTarget.Output || !aux.Active)
                input.Levels.Add(0, 0, 0, 0, frames);
            if (aux.HasTap)
            {
                temp.Clear();
                aux.RaiseMixed(_scratch, 0, count);
            }
            return;
        }
        bool audible = input.ReadAudio(temp, playhead);
        // An Aux uses only the source's own gain and mute, with no ducking and no program weight.
        float target = input.Muted ? 0f : input.Gain;
        float applied = input.AppliedGain;
        input.AppliedGain = target;
        // El volumen va en rampa dentro del bloque, para que el aux no chasquee.
        if (!audible)
            temp.Clear();
        float step = (target - applied) / frames;
        float g = applied;
        float peakL = 0f, peakR = 0f;
        double sqL = 0, sqR = 0;
        for (int i = 0; i < count; i += 2)
        {
            float l = temp[i] * g, r = temp[i + 1] * g;
            temp[i] = l;
            temp[i + 1] = r;
            sqL += l * l; sqR += r * r;
            if (l < 0)
                l = -l;
            if (r < 0)
                r = -r;
            if (l > peakL)
                peakL = l;
            if (r > peakR)
                peakR = r;

            g += step;
        }
        input.Levels.Add(peakL, peakR, sqL, sqR, frames);
        // Unlike in MixInput, this pre-listen comes after the source's gain.
        if ((aux.Target == AuxTarget.Cue || input.Cue) && pfl.Length == count && audible)
        {
            for (int i = 0; i < count; i++)
                pfl[i] += temp[i];
            _pflAny = true;
        }
        if (aux.HasTap)
            aux.RaiseMixed(_scratch, 0, count);
    }

    public AudioLevels TakeProgramLevels() => _program.Take();

    public AudioLevels TakeMasterLevels() => _master.Take();

    public void Dispose()
    {
        _output?.Dispose();
        Cue.Dispose();
    }
}
