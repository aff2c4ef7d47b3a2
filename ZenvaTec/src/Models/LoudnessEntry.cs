using Newtonsoft.Json;

namespace ZenvaTec.Models;

/// <summary>
/// Una línea de la caché de sonoridad (sonoridad.json): la medida de un archivo, tal como estaba
/// en disco al medirlo, y las marcas que puso el operador.
/// </summary>
public sealed class LoudnessEntry
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public long WriteTicks { get; set; }

    /// <summary>Integrated loudness, LUFS.</summary>
    public double? I { get; set; }

    /// <summary>True peak, dBTP.</summary>
    public double? TP { get; set; }

    /// <summary>Loudness range, LU.</summary>
    public double? LRA { get; set; }

    /// <summary>Estimación con unas pocas tajadas del archivo, no la pista entera.</summary>
    public bool Partial { get; set; }

    public DateTime? MeasuredUtc { get; set; }
    public DateTime LastUsedUtc { get; set; }

    /// <summary>Marca del operador: este archivo no se normaliza.</summary>
    public bool NoNormalize { get; set; }

    /// <summary>Marca del operador: música o película, o Auto para las reglas.</summary>
    public ContentKind Content { get; set; }

    [JsonIgnore]
    public bool IsMeasured => I.HasValue;

    /// <summary>Lleva alguna marca del operador, y por eso no se tira al borrar o podar medidas.</summary>
    [JsonIgnore]
    public bool HasMarks => NoNormalize || Content != ContentKind.Auto;

    public LoudnessEntry Clone() => (LoudnessEntry)MemberwiseClone();
}
