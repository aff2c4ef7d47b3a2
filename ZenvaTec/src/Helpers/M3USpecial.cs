using System.IO;
using System.Text;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>
/// Bloques «solo de Alriren»: codificados como comentarios m3u (#ZENVATEC:…), para que otro
/// reproductor ante la lista la reproduzca sin saber que existen.
/// </summary>
public static class M3USpecial
{
    public const string Prefix = "#ZENVATEC:";

    /// <summary>
    /// Returns null for lines without the prefix and for unknown kinds. The caller then skips them
    /// as comments.
    /// </summary>
    public static MediaItem? Parse(string line, string baseDir)
    {
        if (!line.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        string body = line.Substring(Prefix.Length).Trim();
        int space = body.IndexOf(' ');
        // The kind is case-insensitive. The argument is everything after the first space.
        string kind = (space < 0 ? body : body[..space]).ToUpperInvariant();
        string arg = space < 0 ? string.Empty : body[(space + 1)..].Trim();

        switch (kind)
        {
            case "HORA":
                return SpecialEntries.TimeAnnouncement();
            case "STOP":
                return SpecialEntries.StopCommand();
            case "PAUSA":
                // Seconds are capped at 3600. A missing, zero, negative or non-numeric value gives
                // 5, and "PAUSA 7200" gives 3600.
                return SpecialEntries.Pause(int.TryParse(arg, out int s) && s > 0
                    ? Math.Min(s, 3600)
                    : 5);
            case "AZAR":
                // AZAR with no folder returns null, so the line is ignored. A relative folder
                // resolves against the playlist's folder.
                return arg.Length == 0 ? null
                    : SpecialEntries.RandomFile(Path.IsPathRooted(arg) ? arg : Path.GetFullPath(Path.Combine(baseDir, arg)));
            case "URL":
            {
                // "#ZENVATEC:URL hasta=17:54" delante de la línea de ruta; el título sale de #EXTINF.
                if (arg.StartsWith("hasta=", StringComparison.OrdinalIgnoreCase)
                    && TimeSpan.TryParse(arg[6..], out TimeSpan hasta))
                    return SpecialEntries.Stream("", "", TimeSpan.Zero, hasta);
                // A positive integer means minutes. Anything else, including an empty argument,
                // gives a zero duration.
                return SpecialEntries.Stream("", "", TimeSpan.FromMinutes(int.TryParse(arg, out int m) && m > 0 ? m : 0), null);
            }
            default:
                return null;  // comentario ajeno o cabecera de un medio
        }
    }

    /// <summary>Completa una cabecera #ZENVATEC:URL con la ruta de su línea siguiente.</summary>
    public static MediaItem CompleteStream(MediaItem pending, string url, MediaItem? extinf)
    {
        pending.FilePath = url;
        string title = extinf is null ? "" : string.IsNullOrWhiteSpace(extinf.Artist)
            ? extinf.Title : $"{extinf.Artist} - {extinf.Title}";
        // Without an #EXTINF title, the URL's host becomes the title.
        pending.Title = string.IsNullOrWhiteSpace(title) ? SpecialEntries.HostOf(url) : title;
        return pending;
    }

    /// <summary>Escribe el bloque especial. False si el ítem no es especial.</summary>
    public static bool TryWrite(PlaylistItem item, StringBuilder sb)
    {
        switch (item.EntryKind)
        {
            case PlaylistEntryKind.TimeAnnounce:
                sb.AppendLine($"{Prefix}HORA");
                return true;
            case PlaylistEntryKind.StopCommand:
                sb.AppendLine($"{Prefix}STOP");
                return true;
            case PlaylistEntryKind.Pause:
                // Writes at least 1 second, because Parse turns 0 into the 5-second default.
                sb.AppendLine($"{Prefix}PAUSA {Math.Max(1, (int)Math.Round(item.Duration.TotalSeconds))}");
                return true;
            case PlaylistEntryKind.RandomFile:
                sb.AppendLine($"{Prefix}AZAR {item.Folder}");
                return true;
            case PlaylistEntryKind.Stream:
                // EXTINF primero: los reproductores llevan el título de vuelta a la lista.
                sb.AppendLine($"#EXTINF:-1,{item.DisplayTitle}");
                // Until is written as hh:mm. Otherwise the duration is rounded to whole minutes,
                // so seconds do not survive a save and load.
                sb.AppendLine($"{Prefix}URL {(item.Until is { } u ? $"hasta={u:hh\\:mm}" : ((int)Math.Round(item.Duration.TotalMinutes)).ToString())}");
                sb.AppendLine(item.FilePath);
                return true;
            default:
                return false;
        }
    }
}
