using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// The return line to a call: the program mix without what the call itself put into it, so the
/// far end doesn't hear itself come back.
///
/// Each block, the call's share of the mix is written into <see cref="Contribution"/>; when the
/// mix is done, <see cref="Send"/> subtracts it and queues the rest for the call's output.
/// </summary>
public sealed class MixMinusBus : ISampleProvider, IDisposable
{
    private const int Rate = 48000;

    /// <summary>More than 200 ms queued (stereo floats) is cut back.</summary>
    private const int RingTrimAbove = Rate * 2 * 200 / 1000;

    /// <summary>What is left after a cut: 60 ms (stereo floats).</summary>
    private const int RingTrimTo = Rate * 2 * 60 / 1000;

    private readonly object _ringSync = new();
    /// <summary>
    /// A queue of 19,200 floats (200 ms) triggers a cut back to 5,760 floats (60 ms). This
    /// one-second ring leaves room above that limit.
    /// </summary>
    private readonly float[] _ring = new float[Rate * 2];   // one second, stereo
    private int _ringRead, _ringCount;
    private float[] _contribution = new float[4096];
    private int _contributionLength;
    private ResilientOutput? _output;
    private readonly LevelAccumulator _levels = new();

    // 48 kHz stereo float, the same format as the mix.
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    private const int OutputLatencyMs = 50;

    /// <summary>
    /// Opens the output the call listens to. Returns why it isn't playing, or null if it is.
    /// A missing device doesn't throw: the output keeps retrying on its own.
    /// </summary>
    public string? Start(string deviceId)
    {
        // Created once and reused. A null allowDefault means the Windows default never stands in
        // for the call's device.
        _output ??= new ResilientOutput("Devolución a la llamada", this, OutputLatencyMs, null);
        _output.Open(deviceId);
        return _output.IsOpen ? null : "la salida elegida no está; se vuelve a probar sola";
    }

    public string? DeviceName => _output?.DeviceName;

    /// <summary>What was sent to the call since the last time you looked: peaks and RMS.</summary>
    public AudioLevels TakeLevels() => _levels.Take();

    internal void BeginBlock(int count)
    {
        // The buffer only grows. It is cleared so a block with no call audio subtracts nothing.
        if (_contribution.Length < count) _contribution = new float[count];
        _contributionLength = count;
        _contribution.AsSpan(0, count).Clear();
    }

    internal Span<float> Contribution => _contribution.AsSpan(0, _contributionLength);

    internal void Send(ReadOnlySpan<float> mix)
    {
        // Nothing is queued while no output is open. A length mismatch means this mix doesn't
        // match the last BeginBlock. Resetting the length lets each contribution be used only
        // once.
        if (_output?.IsOpen != true || mix.Length != _contributionLength) return;
        _contributionLength = 0;
        lock (_ringSync)
        {
            int w = (_ringRead + _ringCount) % _ring.Length;
            for (int i = 0; i < mix.Length; i++)
            {
                // The difference is clamped to ±1 before it reaches the device.
                _ring[w] = Math.Clamp(mix[i] - _contribution[i], -1, 1);
                if (++w == _ring.Length) w = 0;
            }
            _ringCount += mix.Length;

            // If the call's output reads a little slower than the mix runs, the queue grows
            // without end; past the limit it is trimmed back so the delay doesn't build up.
            if (_ringCount > RingTrimAbove)
            {
                int drop = _ringCount - RingTrimTo;
                // Dropping an even count keeps left and right in their slots. Example: with 19,300
                // queued, 13,540 are dropped and 5,760 remain.
                drop -= drop % 2;
                _ringRead = (_ringRead + drop) % _ring.Length;
                _ringCount -= drop;
            }
        }
    }

    // ── ISampleProvider: the call's output takes this ───────────────────────

    public int Read(float[] buffer, int offset, int count)
    {
        var dest = buffer.AsSpan(offset, count);
        // Whatever the queue can't supply stays silent. Read always returns count, so the output
        // keeps running through a gap.
        dest.Clear();
        lock (_ringSync)
        {
            int take = Math.Min(_ringCount, count);
            for (int i = 0; i < take; i++)
            {
                dest[i] = _ring[_ringRead];
                if (++_ringRead == _ring.Length) _ringRead = 0;
            }
            _ringCount -= take;
        }

        // Peak and sum of squares per channel, for the levels.
        float pl = 0, pr = 0;
        double sl = 0, sr = 0;
        for (int i = 0; i + 1 < count; i += 2)
        {
            float l = dest[i], r = dest[i + 1];
            sl += l * l;
            sr += r * r;
            if (l < 0) l = -l;
            if (r < 0) r = -r;
            if (l > pl) pl = l;
            if (r > pr) pr = r;
        }
        // Counted as count / 2 stereo frames including the silent padding, so an empty queue pulls
        // the RMS down.
        _levels.Add(pl, pr, sl, sr, count / 2);
        return count;
    }

    public void Dispose()
    {
        _output?.Dispose();
        _output = null;
    }
}
