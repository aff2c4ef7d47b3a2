namespace ZenvaTec.Engine.Audio;

/// <summary>Peak and RMS for each channel, linear: 0 is silence, 1 full scale.</summary>
public readonly record struct AudioLevels(float PeakLeft, float PeakRight, float RmsLeft, float RmsRight)
{
    public static readonly AudioLevels Silence = new(0, 0, 0, 0);
}

/// <summary>
/// Collects levels between two reads: the highest peak and the sum of squares over the frames
/// added. Taking it reports what was collected and starts over, so no two reads count the same
/// frames twice.
/// </summary>
public sealed class LevelAccumulator
{
    private readonly object _sync = new();
    private float _peakL, _peakR;
    private double _sumL, _sumR;
    private long _frames;

    /// <param name="peakL">The highest absolute sample of the block, from 0 to 1.</param>
    /// <param name="sumSquaresL">The sum of each sample squared, for the root mean square.</param>
    /// <param name="frames">How many stereo frames went in — the divisor for that mean.</param>
    public void Add(float peakL, float peakR, double sumSquaresL, double sumSquaresR, int frames)
    {
        lock (_sync)
        {
            // Peaks keep the highest value since the last Take, so a short spike between two reads
            // still shows.
            if (peakL > _peakL) _peakL = peakL;
            if (peakR > _peakR) _peakR = peakR;
            _sumL += sumSquaresL;
            _sumR += sumSquaresR;
            _frames += frames;
        }
    }

    public AudioLevels Take()
    {
        lock (_sync)
        {
            // No frames since the last read gives Silence instead of dividing by zero. RMS is
            // sqrt(sum / frames): a constant 0.5 over 480 frames sums to 120, so the result is
            // 0.5.
            var levels = _frames == 0
                ? AudioLevels.Silence
                : new AudioLevels(_peakL, _peakR,
                    (float)Math.Sqrt(_sumL / _frames), (float)Math.Sqrt(_sumR / _frames));
            // Reset under the same lock, so each frame is counted in exactly one read.
            _peakL = _peakR = 0;
            _sumL = _sumR = 0;
            _frames = 0;
            return levels;
        }
    }
}
