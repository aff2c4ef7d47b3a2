namespace ZenvaTec.Engine.Audio;

/// <summary>
/// Keeps the latest frames of the mix, folded to mono, for a spectrum display.
///
/// The mix is 48 kHz stereo, so 4,096 frames are about 85 ms. Only the audio thread writes;
/// a reader may get a slightly torn copy, which an analyser puts up with.
/// </summary>
public sealed class SpectrumTap
{
    /// <summary>
    /// Must stay a power of two: indexes wrap with &amp; (Size - 1) instead of a modulo.
    /// </summary>
    public const int Size = 4096;
    private readonly float[] _ring = new float[Size];
    private int _written;

    /// <summary>Only costs anything while someone is looking at the display.</summary>
    public bool Enabled { get; set; }

    internal void Write(ReadOnlySpan<float> stereo)
    {
        if (!Enabled) return;
        int w = _written;
        for (int i = 0; i + 1 < stereo.Length; i += 2)
            _ring[w++ & (Size - 1)] = (stereo[i] + stereo[i + 1]) * 0.5f;
        Volatile.Write(ref _written, w);
    }

    /// <summary>The newest frames, oldest first, in mono.</summary>
    public void CopyLatest(Span<float> dest)
    {
        // Example: with 5,000 written and 1,024 asked for, the copy starts at 3,976. Before the
        // ring fills, the start wraps into slots still at zero.
        int newest = Volatile.Read(in _written) - dest.Length;
        for (int i = 0; i < dest.Length; i++)
            dest[i] = _ring[(newest + i) & (Size - 1)];
    }
}
