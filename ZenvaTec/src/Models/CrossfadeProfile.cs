namespace ZenvaTec.Models;

/// <summary>
/// Cómo se encadena una pista con la siguiente: fundidos, cuándo cruzar y si se saltan los
/// silencios de los bordes.
/// </summary>
public class CrossfadeProfile
{
    /// <summary>Mezclar una pista con la siguiente.</summary>
    public bool Enabled { get; set; }

    public double FadeInSec { get; set; }
    public double FadeOutSec { get; set; }

    /// <summary>Segundos antes del final (sin su silencio) en que entra la siguiente.</summary>
    public double MixSec { get; set; }

    /// <summary>Con MixByLevel: se cruza cuando el nivel cae por debajo de esto (dB) para no volver.
    /// The editor accepts -60 to -3 only, so the default lies inside that range.</summary>
    public float LevelDb { get; set; } = -20;

    /// <summary>Pistas más cortas que esto no se mezclan nunca.</summary>
    public double MinTrackSec { get; set; }

    public bool MixByLevel { get; set; }

    /// <summary>Saltar el silencio del principio y del final.</summary>
    public bool TrimSilence { get; set; }
}
