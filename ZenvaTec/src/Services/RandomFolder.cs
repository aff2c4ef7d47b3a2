using ZenvaTec.Helpers;

namespace ZenvaTec.Services;

/// <summary>
/// «Carpeta al azar»: un archivo de la carpeta (y sus subcarpetas) sin repetir hasta que
/// sonaron todos. Lo ya sonado lo guarda quien llama (el evento, en PlayedFromFolder).
/// </summary>
public static class RandomFolder
{
    /// <summary>Los archivos de audio y video de la carpeta y sus subcarpetas; vacía si no existe o no se puede leer.</summary>
    public static List<string> Files(string folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new();
            return Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                .Where(MediaTypeDetector.IsSupportedMedia)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Elige uno que no esté en <paramref name="playedFromFolder"/> y lo anota ahí. Cuando ya
    /// sonaron todos empieza otra vuelta. Position es el lugar del elegido en la vuelta y Total
    /// cuántos tiene la carpeta; null si la carpeta falta o no tiene audio ni video.
    /// </summary>
    public static (string File, int Position, int Total)? Pick(string folder, List<string> playedFromFolder)
    {
        var files = Files(folder);
        if (files.Count == 0) return null;

        // Lo que ya no está en la carpeta no cuenta para la vuelta.
        var present = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        playedFromFolder.RemoveAll(p => !present.Contains(p));

        var played = new HashSet<string>(playedFromFolder, StringComparer.OrdinalIgnoreCase);
        var left = files.Where(f => !played.Contains(f)).ToList();
        if (left.Count == 0)
        {
            // Vuelta nueva.
            playedFromFolder.Clear();
            left = files;
        }

        var chosen = left[Random.Shared.Next(left.Count)];
        playedFromFolder.Add(chosen);
        return (chosen, playedFromFolder.Count, files.Count);
    }
}
