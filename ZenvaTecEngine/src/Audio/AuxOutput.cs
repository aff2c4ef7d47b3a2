/*
 * Plays one source on its own sound card. NAudio calls Read, which reads the source 60 ms ahead of
 * the clock, ramps its gain from the previous block's value to the current one and meters the
 * result into the source's levels. When the route's CUE is on, each played block is also queued on
 * the route's CueFeed, so the master can use it for pre-listening without reading the source
 * twice.
 */
using NAudio.Wave;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// La salida física de un Aux: una tarjeta aparte que lee la fuente con su propio volumen.
/// </summary>
internal sealed class AuxOutput : ISampleProvider, IDisposable
{
    private const int LatencyMs = 60;

    private readonly InputSource _input;
    private readonly AuxRoute _route;
    private readonly Func<long> _clockUs;

    public AuxOutput(string what, InputSource input, AuxRoute route, Func<long> clockUs,
        Func<string, bool> allowDefault)
    {
        _input = input;
        _route = route;
        _clockUs = clockUs;
        _out = new ResilientOutput(what, this, LatencyMs, allowDefault);
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    /// <summary>El volumen aplicado en el bloque anterior, desde donde parte la rampa.</summary>
    private float _applied;

    public bool IsOpen => _out.IsOpen;
    public string? DeviceName => _out.DeviceName;

    public void Open(string? deviceId) => _out.Open(deviceId);

    public int Read(float[] buffer, int offset, int count)
    {
        var temp = buffer.AsSpan(offset, count);
        long playhead = _clockUs() + LatencyMs * 1000L;
        // An inactive route never calls ReadAudio, so the source is not consumed.
        bool audible = _route.Active && _input.ReadAudio(temp, playhead);
        float target = _input.Muted ? 0f : _input.Gain;
        float applied = _applied;
        // The new target is stored even when this block stays silent, so the next block ramps from
        // it.
        _applied = target;
        int frames = count / 2;
        if (!audible || (target == 0f && applied == 0f))
        {
            temp.Clear();
            _input.Levels.Add(0, 0, 0, 0, frames);
        }
        else
        {
            // For example, a change from 0 to 1 over 480 frames adds 1/480 per frame and reaches
            // 479/480 on the last one, which avoids a click.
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
            _input.Levels.Add(peakL, peakR, sqL, sqR, frames);
        }
        if (audible && _input.Cue)
            _route.CueFeed.Enqueue(playhead, temp);
        _route.RaiseMixed(buffer, offset, count);
        return count;
    }

    private readonly ResilientOutput _out;

    public void Dispose() => _out.Dispose();
}
