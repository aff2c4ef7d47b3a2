namespace ZenvaTec.Models;

/// <summary>
/// Normalización de volumen: el objetivo, los topes y qué clases de contenido se normalizan.
/// </summary>
public class LoudnessSettings
{
    public bool Enabled { get; set; }

    /// <summary>Objetivo en LUFS.</summary>
    public double TargetLufs { get; set; } = -16;

    /// <summary>Lo más que se sube una pista, en dB (0 a 24).</summary>
    public double MaxBoostDb { get; set; } = 9;

    /// <summary>Techo de pico real, en dBTP: la subida nunca lleva el pico por encima.</summary>
    public double CeilingDbtp { get; set; } = -1;

    public bool Music { get; set; } = true;
    public bool Spots { get; set; } = true;
    public bool Movies { get; set; }
    public bool RandomFolder { get; set; } = true;
}
