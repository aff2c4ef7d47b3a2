using System.Linq;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// Plays clips already decoded into memory (16-bit stereo) by adding them into the mix.
/// Stopping a clip fades it out over <see cref="FadeOutFrames"/> instead of cutting it.
/// </summary>
public sealed class PadPlayer
{
    public sealed class Voice
    {
        internal Voice(ClipSound sound, float gain, bool loop, bool ducksMusic)
        {
            Sound = sound; Gain = gain; Loop = loop; DucksMusic = ducksMusic;
        }

        public ClipSound Sound { get; }

        /// <summary>Whether the music is lowered while this clip plays.</summary>
        public bool DucksMusic { get; }
        internal float Gain { get; }
        public bool Loop { get; }

        internal int Position;

        /// <summary>Set once the clip has played out or its fade has ended; it is then taken out of the mix.</summary>
        private volatile bool _finished;
        public bool Finished { get => _finished; internal set => _finished = value; }

        /// <summary>How many frames are left to fade to zero. -1 when it is not fading.</summary>
        internal int FadeLeft = -1;
        public bool Stopping => Volatile.Read(in FadeLeft) >= 0;

        public double Progress => Sound.Frames == 0 ? 1 : Math.Min(1, (double)Volatile.Read(in Position) / Sound.Frames);
        public TimeSpan Remaining => TimeSpan.FromSeconds(Math.Max(0, Sound.Frames - Volatile.Read(in Position)) / 48000.0);
    }

    private readonly object _sync = new();
    /// <summary>
    /// The array is replaced whole under _sync and never changed in place, so the audio thread
    /// reads it without a lock.
    /// </summary>
    private Voice[] _voices = Array.Empty<Voice>();

    /// <summary>How many frames does stopping last. 5,760 frames = 120 ms at 48 kHz.</summary>
    private const int FadeOutFrames = 5760;

    public bool IsPlaying => Volatile.Read(in _voices).Any(v => !v.Finished);

    /// <summary>True while a clip that lowers the music is still playing, also while it fades out.</summary>
    internal bool IsDucking
    {
        get
        {
            foreach (var v in Volatile.Read(in _voices))
                if (v.DucksMusic && !v.Finished) return true;
            return false;
        }
    }

    public Voice Play(ClipSound sound, float gain = 1f, bool loop = false, bool ducksMusic = false)
    {
        var v = new Voice(sound, gain, loop, ducksMusic);
        lock (_sync) _voices = _voices.Append(v).ToArray();
        return v;
    }

    public void Stop(Voice voice)
    {
        // The fade starts only if none is running, so stopping twice doesn't restart it at full
        // level.
        if (!voice.Finished) Interlocked.CompareExchange(ref voice.FadeLeft, FadeOutFrames, -1);
    }

    public void StopAll()
    {
        foreach (var v in Volatile.Read(in _voices)) Stop(v);
    }

    /// <summary>
    /// Mixes the playing clips into stereo frames. Adding, not writing: the buffer already holds
    /// the rest of the mix.
    /// </summary>
    internal void MixInto(Span<float> mix)
    {
        var voices = Volatile.Read(in _voices);
        if (voices.Length == 0) return;
        bool anyEnded = false;
        int frames = mix.Length / 2;

        foreach (var v in voices)
        {
            if (v.Finished) { anyEnded = true; continue; }
            var s = v.Sound.Samples;
            int total = v.Sound.Frames;
            int pos = v.Position;
            int fadeLeft = Volatile.Read(in v.FadeLeft);
            // Samples are 16-bit, so dividing by 32768 brings them to about ±1 before the gain
            // applies.
            float gain = v.Gain / 32768f;

            for (int i = 0; i < frames; i++)
            {
                if (pos >= total)
                {
                    // A loop restarts unless it is fading, so a stopped loop plays out its fade.
                    // An empty clip finishes instead of looping forever.
                    if (v.Loop && fadeLeft < 0 && total > 0) pos = 0;
                    else { v.Finished = true; break; }
                }

                float g = gain;
                if (fadeLeft >= 0)
                {
                    if (fadeLeft == 0) { v.Finished = true; break; }
                    // Linear ramp: halfway through the 5,760 frames the clip is at half gain.
                    g *= fadeLeft / (float)FadeOutFrames;
                    fadeLeft--;
                }

                mix[i * 2] += s[pos * 2] * g;
                mix[i * 2 + 1] += s[pos * 2 + 1] * g;
                pos++;
            }

            // Written back once per block, so Progress and Remaining read a whole value from
            // another thread.
            Volatile.Write(ref v.Position, pos);
            if (fadeLeft >= 0) Volatile.Write(ref v.FadeLeft, fadeLeft);
            if (v.Finished) anyEnded = true;
        }

        // Rebuilt from the current array under the lock, so a clip added by Play during this mix
        // is kept.
        if (anyEnded)
            lock (_sync) _voices = _voices.Where(v => !v.Finished).ToArray();
    }
}
