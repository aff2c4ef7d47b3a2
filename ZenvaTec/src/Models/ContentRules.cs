namespace ZenvaTec.Models;

/// <summary>
/// Cuándo un vídeo cuenta como película o serie («Estás viendo» y la clase «Películas» de la
/// normalización): por su duración o por la carpeta donde está.
/// </summary>
public class ContentRules
{
    /// <summary>A video at least this long (minutes) counts as a movie.</summary>
    public double MinMinutes { get; set; } = 60;

    /// <summary>Videos inside one of these folders (or below them) count as movies.</summary>
    public List<string> Folders { get; set; } = new();

    /// <summary>
    /// The operator's mark wins (Movie yes, Music no). Otherwise only a video counts, when it lasts
    /// MinMinutes or more or lies inside one of the folders.
    /// </summary>
    public bool IsMovie(string path, bool isVideo, TimeSpan duration, ContentKind kind)
    {
        if (kind != ContentKind.Auto) return kind == ContentKind.Movie;
        if (!isVideo) return false;
        if (duration.TotalMinutes >= MinMinutes) return true;
        return Folders.Any(f => InFolder(path, f));
    }

    /// <summary>
    /// Case-insensitive, and a trailing slash on the folder does not matter: "C:\Pelis\" holds
    /// "c:\pelis\x.mp4" but not "C:\Peliculas\x.mp4".
    /// </summary>
    private static bool InFolder(string path, string folder)
    {
        string root = folder.TrimEnd('\\', '/');
        return root.Length > 0 && path.Length > root.Length
            && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && path[root.Length] is '\\' or '/';
    }
}
