using System.IO;

namespace ZenvaTec.Models;

/// <summary>
/// Entradas de playlist que no son un archivo en disco: la locución de hora certera, el
/// comando de parada, la pausa, la carpeta al azar y la emisora en vivo. Se definen
/// aquí para que todos los sitios que arman una lista reconozcan lo mismo.
/// </summary>
public static class SpecialEntries
{
    /// <summary>Duración del rótulo de la locución de hora — lo que tarda en leerse en voz alta.</summary>
    public static readonly TimeSpan TimeAnnouncementLength = TimeSpan.FromSeconds(4);

    public static MediaItem TimeAnnouncement() => new()
    {
        EntryKind = PlaylistEntryKind.TimeAnnounce,
        FilePath = "zenvatec://hora",
        Title = "Locución de hora",
        Duration = TimeAnnouncementLength
    };

    /// <summary>
    /// No duration is set, so the row's duration column shows "—".
    /// </summary>
    public static MediaItem StopCommand() => new()
    {
        EntryKind = PlaylistEntryKind.StopCommand,
        FilePath = "zenvatec://parar",
        Title = "Parar la automatización"
    };

    /// <summary>
    /// The title and the duration both come from seconds: 30 gives "Pausa 30 s" lasting 0:30.
    /// </summary>
    public static MediaItem Pause(int seconds) => new()
    {
        EntryKind = PlaylistEntryKind.Pause,
        FilePath = "zenvatec://pausa",
        Title = $"Pausa {seconds} s",
        Duration = TimeSpan.FromSeconds(seconds)
    };

    /// <summary>
    /// The duration stays zero until a file is picked, so the row shows "—" meanwhile.
    /// </summary>
    public static MediaItem RandomFile(string folder) => new()
    {
        EntryKind = PlaylistEntryKind.RandomFile,
        FilePath = "zenvatec://azar",
        Folder = folder,
        Title = $"Al azar: {FolderName(folder)}"
    };

    /// <summary>
    /// Una emisora en vivo como entrada: la dirección va como ruta, el título es el
    /// nombre dado o, sin él, el servidor; la duración y el límite «hasta» van aparte.
    /// </summary>
    public static MediaItem Stream(string url, string name, TimeSpan duration, TimeSpan? until) => new()
    {
        EntryKind = PlaylistEntryKind.Stream,
        FilePath = url,
        Title = string.IsNullOrWhiteSpace(name) ? HostOf(url) : name.Trim(),
        Duration = duration,
        Until = until
    };

    public static string FolderName(string folder)
    {
        // Trailing slashes are trimmed, so "D:\Music\Jingles\" gives "Jingles". When no last
        // segment is left, as with "/", the full folder text is shown instead.
        string name = Path.GetFileName(folder.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? folder : name;
    }

    /// <summary>El título por defecto de una emisora: el servidor, sin el resto de la dirección.</summary>
    public static string HostOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host
            : url;
}
