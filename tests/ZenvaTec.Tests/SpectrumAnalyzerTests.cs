using System.Runtime.CompilerServices;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Helpers;

namespace ZenvaTec.Tests;

public sealed class SpectrumAnalyzerTests
{
    /// <summary>The tap's own feed, the one AudioMixer calls with each mixed block.</summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "Write")]
    private static extern void Write(SpectrumTap tap, ReadOnlySpan<float> stereo);

    [Fact]
    public void SineLightsItsBandAndFallsSilent()
    {
        const int rate = 48000, bands = 48;
        var tap = new SpectrumTap { Enabled = true };
        var stereo = new float[SpectrumTap.Size * 2];
        for (int i = 0; i < SpectrumTap.Size; i++)
            stereo[2 * i] = stereo[2 * i + 1] = 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * i / rate);
        Write(tap, stereo);
        var analyzer = new SpectrumAnalyzer(bands, rate);

        analyzer.Update(tap, 0.04);

        // Bands are log-spaced from 40 Hz to 16 kHz: 1 kHz falls in band 25 of 48.
        int expected = (int)(bands * Math.Log(1000.0 / 40) / Math.Log(16000.0 / 40));
        Assert.Equal(expected, Array.IndexOf(analyzer.Bands, analyzer.Bands.Max()));
        Assert.InRange(analyzer.Bands[expected], 0.85f, 0.95f);       // -6 dBFS on a 60 dB scale
        Assert.Equal(0f, analyzer.Bands[0]);
        Assert.Equal(0f, analyzer.Bands[^1]);
        Assert.True(analyzer.IsActive);

        // With nothing coming in, the bars fall instead of dropping at once, then stop.
        analyzer.Update(null, 0.1);
        Assert.InRange(analyzer.Bands[expected], 0.6f, 0.8f);
        analyzer.Update(null, 1);
        Assert.False(analyzer.IsActive);
    }
}
