using Newtonsoft.Json;

namespace ZenvaTec.Services;

/// <summary>
/// El punto de corte recordado de cada anuncio o spot suelto (segundos), guardado en la
/// carpeta de datos del usuario. Sin punto recordado, 0.
/// </summary>
public static class AnnouncementStore
{
    private const string FileName = "anuncios.json";

    /// <summary>Los segundos recordados de <paramref name="file"/>, o 0 si no hay ninguno.</summary>
    public static double SkipSeconds(string userDataPath, string file)
    {
        try
        {
            var path = Path.Combine(userDataPath, FileName);
            if (!File.Exists(path)) return 0;
            var points = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(path));
            if (points == null) return 0;
            foreach (var (key, seconds) in points)
                if (string.Equals(key, file, StringComparison.OrdinalIgnoreCase))
                    return seconds > 0 ? seconds : 0;
            return 0;
        }
        catch
        {
            // Un archivo dañado no detiene la tanda: queda sin punto recordado.
            return 0;
        }
    }
}
