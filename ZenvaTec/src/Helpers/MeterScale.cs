namespace ZenvaTec.Helpers;

/// <summary>
/// La escala de los vúmetros, del 0 del reloj a su piso. El verde de una barra tiene que seguir
/// mirando a la misma ordenada que su marca.
/// </summary>
public static class MeterScale
{
    /// <summary>Por debajo, la barra está apagada.</summary>
    public const double FloorDb = -70;

    /// <summary>
    /// GreenTop is 55 (-18 dB) and YellowTop is 85 (-6 dB).
    /// </summary>
    public static readonly double GreenTop = Position(-18);
    public static readonly double YellowTop = Position(-6);

    /// <summary>Las marcas, en dB, de más fuerte a más débil.</summary>
    public static readonly int[] Marks = { 0, -6, -12, -20, -30, -40, -60 };

    /// <summary>
    /// De dBFS a porciento de recorrido. El tramo de -20 a 0 queda con la mitad del largo:
    /// es donde vive la música, y repartirle menos hacía que sus cambios no se vieran. Bajo el
    /// piso, apagada; en el reloj, llena.
    /// </summary>
    public static double Position(double db)
    {
        // The segments join without jumps: -60 is 2.5, -50 is 7.5, -40 is 15, -30 is 30, -20 is 50
        // and 0 is 100.
        if (db < FloorDb) return 0;
        if (db < -60) return (db + 70) * 0.25;   // 0,25%/dB
        if (db < -50) return (db + 60) * 0.5 + 2.5;
        if (db < -40) return (db + 50) * 0.75 + 7.5;
        if (db < -30) return (db + 40) * 1.5 + 15;   // 1,5%/dB
        if (db < -20) return (db + 30) * 2 + 30;     // 2%/dB
        if (db < 0) return (db + 20) * 2.5 + 50;
        return 100;
    }

    /// <summary>De amplitud lineal a dBFS, con el piso en -70.</summary>
    public static double ToDb(float linear)
        => linear <= 0.0000003f ? FloorDb : Math.Max(FloorDb, 20 * Math.Log10(linear));
}
