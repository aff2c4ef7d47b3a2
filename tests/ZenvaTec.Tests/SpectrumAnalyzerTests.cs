using System.Diagnostics;
using ZenvaTec.Engine;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;

namespace ZenvaTec.Tests;

/// <summary>
/// The on-air spectrum: a file playing in the engine, its master mix read block by block as the
/// sound card reads it, and the analyser over AudioMixer.Spectrum as OnAirHeader joins them.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class SpectrumAnalyzerTests
{
    [Fact]
    public void SineLightsItsBandAndFallsSilent()
    {
        const int rate = 48000, bands = 48;
        var dir = Directory.CreateTempSubdirectory("zt-espectro-").FullName;
        var wav = Path.Combine(dir, "tono.wav");
        using (var ff = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i \"aevalsrc=0.5*sin(1000*2*PI*t):s={rate}:d=30\" -ac 2 \"{wav}\"") { RedirectStandardError = true })!)
        {
            ff.WaitForExit();
            Assert.Equal(0, ff.ExitCode);
        }
        using var engine = new MixEngine(new VideoFormat(64, 36, 25));
        engine.AddInput(new InputDefinition { Kind = InputKind.Video, Name = "tono", Source = wav, AudioFollowsVideo = false });
        engine.Audio.Spectrum.Enabled = true;
        // Bands are log-spaced from 40 Hz to 16 kHz: 1 kHz falls in band 25 of 48.
        int expected = (int)(bands * Math.Log(1000.0 / 40) / Math.Log(16000.0 / 40));

        // Blocks as the master card asks for them, as much as the clock moved, until a clean window
        // of tone is in.
        var block = new float[rate];
        long frames = 0;
        SpectrumAnalyzer analyzer;
        var sw = Stopwatch.StartNew();
        do
        {
            Thread.Sleep(10);
            int due = (int)Math.Min(rate / 2, (long)(sw.Elapsed.TotalSeconds * rate) - frames);
            engine.Audio.Read(block, 0, due * 2);
            frames += due;
            analyzer = new SpectrumAnalyzer(bands, rate);
            analyzer.Update(engine.Audio.Spectrum, 0.04);
        }
        while (!(analyzer.Bands[expected] >= 0.8f && analyzer.Bands[0] == 0f && analyzer.Bands[^1] == 0f) && sw.ElapsedMilliseconds < 30000);

        Assert.Equal(expected, Array.IndexOf(analyzer.Bands, analyzer.Bands.Max()));
        Assert.InRange(analyzer.Bands[expected], 0.8f, 0.95f);        // a -6 dBFS tone on a 60 dB scale
        Assert.Equal(0f, analyzer.Bands[0]);
        Assert.Equal(0f, analyzer.Bands[^1]);
        Assert.True(analyzer.IsActive);

        // With nothing coming in, the bars fall instead of dropping at once, then stop.
        analyzer.Update(null, 0.1);
        Assert.InRange(analyzer.Bands[expected], 0.6f, 0.8f);
        analyzer.Update(null, 1);
        Assert.False(analyzer.IsActive);
        Directory.Delete(dir, true);
    }
}
