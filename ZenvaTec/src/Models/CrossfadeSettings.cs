using Newtonsoft.Json;

namespace ZenvaTec.Models;

/// <summary>Los dos perfiles de encadenado: la música de la lista y los spots (y la carpeta al azar).</summary>
public class CrossfadeSettings
{
    public CrossfadeProfile Music { get; set; } = new();
    public CrossfadeProfile Spot { get; set; } = new();

    /// <summary>Algún perfil mezcla o salta silencios; si no, no hace falta vigilar el final de las pistas.</summary>
    [JsonIgnore]
    public bool AnyActive => Music.Enabled || Music.TrimSilence || Spot.Enabled || Spot.TrimSilence;
}
