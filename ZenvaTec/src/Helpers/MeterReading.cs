namespace ZenvaTec.Helpers;

/// <summary>
/// Una lectura de los vúmetros, en porciento del recorrido visible (0-100), ya en la escala
/// que reparte ese recorrido entre los dBFS.
/// </summary>
public readonly record struct MeterReading(double Left, double Right, double PeakLeft, double PeakRight)
{
    /// <summary>
    /// All four positions are 0: an unlit meter.
    /// </summary>
    public static readonly MeterReading Off = new(0, 0, 0, 0);
}
