using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Tests;

public class TimedAudioQueueTests
{
    static float[] Block(int frames, float value) => Enumerable.Repeat(value, frames * TimedAudioQueue.Channels).ToArray();

    [Fact]
    public void LateAudioIsDroppedAndEarlyAudioWaitsBehindSilence()
    {
        long now = 0;
        var q = new TimedAudioQueue(() => now);
        // 100 ms of 0.1 then 100 ms of 0.2, starting at t = 0.
        q.Enqueue(0, Block(4800, 0.1f));
        q.Enqueue(100_000, Block(4800, 0.2f));

        // The playhead is 100 ms in: the first block is late and dropped, the second plays at once.
        var dest = new float[480 * 2];
        Assert.True(q.Read(dest, 100_000));
        Assert.All(dest, s => Assert.Equal(0.2f, s));

        // A block 50 ms ahead of the playhead starts after 50 ms of silence.
        q.Flush();
        q.Enqueue(150_000, Block(4800, 0.3f));
        dest = new float[4800 * 2];
        Assert.True(q.Read(dest, 100_000));
        Assert.Equal(0f, dest[2400 * 2 - 1]);
        Assert.Equal(0.3f, dest[2400 * 2]);
    }

    [Fact]
    public void PauseReadsNothingAndResumeShiftsTheQueueByThePause()
    {
        long now = 0;
        var q = new TimedAudioQueue(() => now);
        q.Enqueue(0, Block(4800, 0.5f));
        q.Pause();
        var dest = new float[480 * 2];
        Assert.False(q.Read(dest, 0));
        now = 1_000_000;
        q.Resume();
        // One second later the same audio is still on time, not a second late.
        Assert.True(q.Read(dest, 1_000_000));
        Assert.Equal(0.5f, dest[0]);
        Assert.Equal(4800 - 480, q.BufferedFrames);
    }

    [Fact]
    public void AJumpInTimeStartsTheQueueAgain()
    {
        var q = new TimedAudioQueue(() => 0);
        q.Enqueue(0, Block(4800, 0.1f));
        q.Enqueue(5_000_000, Block(480, 0.7f));
        Assert.Equal(480, q.BufferedFrames);
        var dest = new float[480 * 2];
        Assert.True(q.Read(dest, 5_000_000));
        Assert.Equal(0.7f, dest[0]);
    }

    [Fact]
    public void LongPlaybackInBlocksOfFractionalMicrosecondsStaysInStep()
    {
        // 1,024 frames are 21,333.3 µs. Forty minutes of them, read as they were queued, must
        // not drift past the 30 ms tolerance and lose audio.
        static long At(long frames) => frames * 1_000_000 / TimedAudioQueue.SampleRate;
        var q = new TimedAudioQueue(() => 0);
        float[][] blocks = [Block(1024, 0.25f), Block(1024, 0.5f)];
        var dest = new float[1024 * 2];
        q.Enqueue(0, blocks[0]);
        for (int i = 1; i < 112_500; i++)
        {
            q.Enqueue(At(i * 1024L), blocks[i % 2]);
            Assert.True(q.Read(dest, At((i - 1) * 1024L)));
            Assert.Equal(blocks[(i - 1) % 2][0], dest[0]);
        }
    }
}
