using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Helpers;

/// <summary>
/// La balística de los vúmetros: la potencia sube rápido y cae despacio, y el pico se sostiene
/// y cae a ritmo fijo en dB por segundo.
/// </summary>
public sealed class MeterBallistics
{
    private const double AttackSeconds = 0.08;
    private const double ReleaseSeconds = 0.3;
    private const double PeakFallDbPerSecond = 20;

    private double _powerL;
    private double _powerR;
    private double _peakL = MeterScale.FloorDb;
    private double _peakR = MeterScale.FloorDb;
    /// <summary>
    /// The first Update measures from construction, and its dt is clamped to 1 s.
    /// </summary>
    private DateTime _last = DateTime.UtcNow;

    public MeterReading Update(AudioLevels levels)
    {
        DateTime now = DateTime.UtcNow;
        // Clamped to 1 ms..1 s, so a long stall does not snap the bars and a zero gap still moves
        // them.
        double dt = Math.Clamp((now - _last).TotalSeconds, 0.001, 1);
        _last = now;
        // Smoothing works on power (RMS squared). The square root goes back to amplitude before
        // converting to dB.
        _powerL = Smooth(_powerL, (double)levels.RmsLeft * levels.RmsLeft, dt);
        _powerR = Smooth(_powerR, (double)levels.RmsRight * levels.RmsRight, dt);
        _peakL = Peak(_peakL, MeterScale.ToDb(levels.PeakLeft), dt);
        _peakR = Peak(_peakR, MeterScale.ToDb(levels.PeakRight), dt);
        return new MeterReading(
            MeterScale.Position(MeterScale.ToDb((float)Math.Sqrt(_powerL))),
            MeterScale.Position(MeterScale.ToDb((float)Math.Sqrt(_powerR))),
            MeterScale.Position(_peakL),
            MeterScale.Position(_peakR));
    }

    /// <summary>Filtro de un polo: constante de ataque al subir, de caída al bajar.</summary>
    private static double Smooth(double current, double target, double dt)
    {
        double tau = target > current ? AttackSeconds : ReleaseSeconds;
        // At 50 updates per second (dt 0.02) on attack, each step covers 1 - e^-0.25 ≈ 22% of the
        // gap.
        return current + (target - current) * (1 - Math.Exp(-dt / tau));
    }

    private static double Peak(double current, double db, double dt)
        => Math.Max(db, Math.Max(MeterScale.FloorDb, current - PeakFallDbPerSecond * dt));
}
