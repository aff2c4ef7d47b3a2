using NAudio.Dsp;
using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Helpers;

/// <summary>
/// El espectro del medidor «en el aire»: lo último que salió al aire (SpectrumTap) pasa por una
/// FFT y se reparte en bandas de ancho logarítmico, de 0 a 1; las barras suben al instante y caen
/// despacio.
/// </summary>
public sealed class SpectrumAnalyzer
{
    private const int FftBits = 11;
    private const int FftSize = 1 << FftBits;       // 2048 frames: 23 Hz per bin at 48 kHz
    private const double LowHz = 40;
    private const double HighHz = 16000;
    /// <summary>The bars span this many dB below full scale.</summary>
    private const double RangeDb = 60;
    /// <summary>Whole bar heights per second a bar may fall.</summary>
    private const double FallPerSecond = 1.5;

    private readonly float[] _samples = new float[FftSize];
    private readonly Complex[] _fft = new Complex[FftSize];
    private readonly float[] _window = new float[FftSize];
    /// <summary>First and last FFT bin of each band.</summary>
    private readonly (int From, int To)[] _bins;

    public SpectrumAnalyzer(int bandCount, int sampleRate)
    {
        Bands = new float[bandCount];
        for (int i = 0; i < FftSize; i++)
            _window[i] = (float)FastFourierTransform.HannWindow(i, FftSize);
        // Band edges grow by the same ratio from LowHz to HighHz. A band narrower than one bin
        // (the lowest ones) takes the bin its lower edge falls in.
        double hzPerBin = (double)sampleRate / FftSize;
        int lastBin = FftSize / 2 - 1;
        _bins = new (int, int)[bandCount];
        for (int b = 0; b < bandCount; b++)
        {
            double lo = LowHz * Math.Pow(HighHz / LowHz, (double)b / bandCount);
            double hi = LowHz * Math.Pow(HighHz / LowHz, (double)(b + 1) / bandCount);
            int from = Math.Clamp((int)Math.Round(lo / hzPerBin), 1, lastBin);
            int to = Math.Clamp((int)Math.Round(hi / hzPerBin) - 1, from, lastBin);
            _bins[b] = (from, to);
        }
    }

    /// <summary>Bar heights, 0..1, lowest frequency first.</summary>
    public float[] Bands { get; }

    /// <summary>False once every bar has fallen to zero.</summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Reads the newest audio from the tap (null: nothing comes in, the bars only fall) and moves
    /// the bars on by dt seconds.
    /// </summary>
    public void Update(SpectrumTap? tap, double dt)
    {
        if (tap != null) tap.CopyLatest(_samples);
        else Array.Clear(_samples);

        for (int i = 0; i < FftSize; i++)
        {
            _fft[i].X = _samples[i] * _window[i];
            _fft[i].Y = 0;
        }
        FastFourierTransform.FFT(true, FftBits, _fft);

        double fall = FallPerSecond * Math.Max(0, dt);
        bool active = false;
        for (int b = 0; b < Bands.Length; b++)
        {
            double peak = 0;
            for (int k = _bins[b].From; k <= _bins[b].To; k++)
            {
                double m = Math.Sqrt(_fft[k].X * _fft[k].X + _fft[k].Y * _fft[k].Y);
                if (m > peak) peak = m;
            }
            // The forward FFT divides by its size and the Hann window halves the level, so a
            // full-scale sine gives a bin of 1/4: times four reads as 0 dBFS.
            double db = 20 * Math.Log10(Math.Max(peak * 4, 1e-9));
            double level = Math.Clamp((db + RangeDb) / RangeDb, 0, 1);
            Bands[b] = (float)Math.Max(level, Bands[b] - fall);
            if (Bands[b] > 0) active = true;
        }
        IsActive = active;
    }
}
