namespace ZenvaTec.Engine.Audio;

/// <summary>
/// Audio queued with its presentation time and read against a playhead, so it stays in step
/// with the picture.
///
/// When the playhead is ahead of the queue, the late audio is dropped; when it is behind,
/// silence is written before the queued audio. While paused, nothing is read, and resuming
/// moves the queued times forward by the length of the pause.
/// </summary>
public sealed class TimedAudioQueue
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    /// <summary>
    /// 30 ms of lead or lag is tolerated and no adjustment is made: a correction is an audible cut,
    /// so it is only done when the two have already grown apart.
    /// </summary>
    private const long ToleranceFrames = SampleRate * 30 / 1000;

    /// <summary>
    /// A jump this size between one block and the next is another time base — another source, or
    /// the same one starting again. What is queued is thrown away and the queue starts again from
    /// the new block.
    /// </summary>
    private const long DiscontinuityUs = 150_000;

    private readonly Func<long> _clockUs;
    private readonly float[] _ring;
    private int _readPos, _count;           // floats, not frames
    /// <summary>
    /// _headPtsUs is the time of the next frame to read. _tailPtsUs is the time just past the last
    /// queued frame, which the next block should match.
    /// </summary>
    private long _headPtsUs, _tailPtsUs;
    private readonly object _sync = new();
    private long _pausedAtUs = -1;

    public TimedAudioQueue(Func<long> clockUs, int capacitySeconds = 4)
    {
        _clockUs = clockUs;
        _ring = new float[SampleRate * Channels * capacitySeconds];
    }

    public int BufferedFrames
    {
        get { lock (_sync) return _count / Channels; }
    }

    private static long FramesToUs(long frames) => frames * 1_000_000 / SampleRate;
    /// <summary>
    /// Integer division truncates: 1,024 frames are 21,333 µs, and 30,000 µs are 1,440 frames.
    /// </summary>
    private static long UsToFrames(long us) => us * SampleRate / 1_000_000;

    public void Enqueue(long ptsUs, ReadOnlySpan<float> interleaved)
    {
        lock (_sync)
        {
            if (_count == 0)
            {
                // An empty queue takes the new block's time as is; a jump is judged only against
                // audio still queued.
                _headPtsUs = ptsUs;
            }
            else if (Math.Abs(ptsUs - _tailPtsUs) > DiscontinuityUs)
            {
                _count = 0;
                _readPos = 0;
                _headPtsUs = ptsUs;
            }

            // Full: the oldest audio makes room.
            int overflow = _count + interleaved.Length - _ring.Length;
            if (overflow > 0)
            {
                // Rounded up to a whole frame so the read position stays on a left sample.
                overflow += overflow % Channels;
                Advance(Math.Min(overflow, _count));
            }

            int write = (_readPos + _count) % _ring.Length;
            int first = Math.Min(interleaved.Length, _ring.Length - write);
            interleaved[..first].CopyTo(_ring.AsSpan(write));
            interleaved[first..].CopyTo(_ring);
            _count += interleaved.Length;
            // Taken from this block's own time, so small gaps between blocks don't accumulate.
            _tailPtsUs = ptsUs + FramesToUs(interleaved.Length / Channels);
        }
    }

    /// <returns>False if nothing was written; <paramref name="dest"/> is then silence.</returns>
    public bool Read(Span<float> dest, long playheadUs)
    {
        dest.Clear();
        lock (_sync)
        {
            // While paused nothing is consumed and dest stays silent.
            if (_pausedAtUs >= 0 || _count == 0) return false;

            int frames = dest.Length / Channels;
            // Positive means the playhead has passed the queue. Example: 100 ms late is 4,800
            // frames, over 1,440, so 9,600 floats are dropped and the rest plays at once.
            long lateFrames = UsToFrames(playheadUs - _headPtsUs);
            if (lateFrames > ToleranceFrames)
            {
                Advance((int)Math.Min(lateFrames * Channels, _count));
                if (_count == 0) return false;
                lateFrames = 0;
            }

            // More than 30 ms early: silence comes first, at most the whole block, then the queued
            // audio.
            int silentFrames = lateFrames < -ToleranceFrames ? (int)Math.Min(frames, -lateFrames) : 0;
            int take = Math.Min(frames - silentFrames, _count / Channels) * Channels;
            if (take <= 0) return false;

            var target = dest.Slice(silentFrames * Channels, take);
            int first = Math.Min(take, _ring.Length - _readPos);
            _ring.AsSpan(_readPos, first).CopyTo(target);
            _ring.AsSpan(0, take - first).CopyTo(target[first..]);
            Advance(take);
            return true;
        }
    }

    private void Advance(int floats)
    {
        _readPos = (_readPos + floats) % _ring.Length;
        _count -= floats;
        // Taken back from the queue's end, so rounding in each step does not accumulate.
        if (floats > 0) _headPtsUs = _tailPtsUs - FramesToUs(_count / Channels);
    }

    public void Pause()
    {
        lock (_sync)
        {
            // A second Pause keeps the first time, so Resume shifts by the whole pause.
            if (_pausedAtUs < 0) _pausedAtUs = _clockUs();
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_pausedAtUs < 0) return;
            long paused = _clockUs() - _pausedAtUs;
            _headPtsUs += paused;
            _tailPtsUs += paused;
            _pausedAtUs = -1;
        }
    }

    public void Flush()
    {
        lock (_sync)
        {
            // _headPtsUs is left as is; the next Enqueue sees an empty queue and resets it.
            _count = 0;
            _readPos = 0;
            _pausedAtUs = -1;
        }
    }
}
