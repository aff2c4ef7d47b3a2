/*
 * Reads an M3U or M3U8 playlist into MediaItem entries and writes PlaylistItem entries back in the
 * same line grammar. Parse reads the lines once and holds state between them. An #EXTINF header
 * builds a pending item that the next path line completes. A #ZENVATEC-INPUT tag keeps an input id
 * and an end time for the following zenvatec URI. #ZENVATEC: lines go to M3USpecial; stream
 * headers wait for their path line, and other special entries are added at once. Export hands
 * special entries to M3USpecial.TryWrite and writes every other entry as an #EXTINF line followed
 * by its path or URI.
 */
using System.IO;
using System.Text;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Lectura y escritura de listas .m3u/.m3u8.</summary>
public static class M3UParser
{
    // Una entrada cableada la define la biblioteca, no la cadena: la ruta es un Guid.
    private const string InputTag = "#ZENVATEC-INPUT:";
    /// <summary>
    /// The Guid after this prefix is used only when no #ZENVATEC-INPUT tag came before the line.
    /// </summary>
    private const string InputUri = "zenvatec://entrada/";

    public static bool IsPlaylistFile(string path)
    {
        // GetExtension keeps the leading dot and the comparison ignores case, so "Lista.M3U8"
        // counts as a playlist.
        string ext = Path.GetExtension(path);
        return ext.Equals(".m3u", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".m3u8", StringComparison.OrdinalIgnoreCase);
    }

    public static List<MediaItem> Parse(string filePath)
    {
        var items = new List<MediaItem>();
        // A missing file gives an empty list, and so does a read failure in the catch below,
        // instead of an exception.
        if (!File.Exists(filePath)) return items;

        string baseDir = Path.GetDirectoryName(filePath) ?? string.Empty;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(filePath, Encoding.UTF8);
        }
        catch
        {
            return items;
        }

        MediaItem? pending = null;
        Guid? pendingInput = null;
        TimeSpan? pendingUntil = null;
        // Una cabecera #ZENVATEC:URL espera su línea de ruta: el par queda a un lado hasta cerrarse.
        MediaItem? pendingStream = null;

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                continue;

            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // A second #EXTINF before any path line replaces the first, and the earlier header
                // is lost.
                pending = new MediaItem();
                string info = line.Substring("#EXTINF:".Length);
                // Example: "215 tvg-id=x,Ana - Canción" gives extra "215 tvg-id=x", which is cut
                // at the space to "215", so Duration is 3:35; "-1" fails the secs > 0 test and
                // sets no duration.
                int comma = info.IndexOf(',');
                string extra, title;
                if (comma >= 0) { extra = info.Substring(0, comma).Trim(); title = info.Substring(comma + 1).Trim(); }
                else { extra = info.Trim(); title = string.Empty; }
                int space = extra.IndexOf(' ');
                if (space >= 0) extra = extra.Substring(0, space);
                if (int.TryParse(extra, out int secs) && secs > 0)
                    pending.Duration = TimeSpan.FromSeconds(secs);
                if (!string.IsNullOrEmpty(title))
                {
                    // The text is split at the first " - ", so "A - B - C" gives Artist "A" and
                    // Title "B - C"; dash > 0 leaves a title that begins with " - " whole.
                    int dash = title.IndexOf(" - ");
                    if (dash > 0)
                    {
                        pending.Artist = title.Substring(0, dash).Trim();
                        pending.Title = title.Substring(dash + 3).Trim();
                    }
                    else pending.Title = title;
                }
            }
            else if (line.StartsWith(InputTag, StringComparison.OrdinalIgnoreCase))
            {
                // In "id;hasta=17:54", parts[0] is the id and the hasta part parses to 17:54:00;
                // only the live-input branch below clears these values.
                string[] parts = line.Substring(InputTag.Length).Split(';');
                if (Guid.TryParse(parts[0].Trim(), out Guid id)) pendingInput = id;
                foreach (string p in parts)
                    if (p.Trim().StartsWith("hasta=", StringComparison.OrdinalIgnoreCase)
                        && TimeSpan.TryParse(p.Trim()[6..], out TimeSpan u))
                        pendingUntil = u;
            }
            else if (M3USpecial.Parse(line, baseDir) is MediaItem special)
            {
                if (special.EntryKind == PlaylistEntryKind.Stream)
                    pendingStream = special;
                else
                    items.Add(special);
            }
            else if (!line.StartsWith("#"))
            {
                if (pendingStream is not null)
                {
                    // Any pending #EXTINF gives the stream its title, and both pending items are
                    // consumed here.
                    items.Add(M3USpecial.CompleteStream(pendingStream, line, pending));
                    pendingStream = null;
                    pending = null;
                    continue;
                }
                if (line.StartsWith(InputUri, StringComparison.OrdinalIgnoreCase))
                {
                    pending ??= new MediaItem();
                    pending.EntryKind = PlaylistEntryKind.LiveInput;
                    // The id from the #ZENVATEC-INPUT tag wins over the one in the URI, which is
                    // only a fallback.
                    pending.InputId = pendingInput ?? (Guid.TryParse(line[InputUri.Length..], out Guid id) ? id : (Guid?)null);
                    pending.Until = pendingUntil;
                    pending.FilePath = line;
                    if (string.IsNullOrEmpty(pending.Title)) pending.Title = "Entrada en vivo";
                    if (pending.InputId is not null) items.Add(pending);   // sin id no hay sonido que abrir
                    pending = null; pendingInput = null; pendingUntil = null;
                    continue;
                }
                string path = line;
                // A relative path is resolved against the playlist's folder: "musica/a.mp3" next
                // to "C:\Listas\x.m3u" becomes "C:\Listas\musica\a.mp3"; URLs and rooted paths
                // stay as written.
                if (!path.Contains("://") && !Path.IsPathRooted(path))
                    path = Path.Combine(baseDir, path);

                pending ??= new MediaItem();
                pending.FilePath = path;
                if (string.IsNullOrEmpty(pending.Title))
                    pending.Title = Path.GetFileNameWithoutExtension(path);
                pending.Type = MediaTypeDetector.Detect(path);
                // A nested playlist becomes a Block entry, not a media file.
                if (IsPlaylistFile(path)) pending.EntryKind = PlaylistEntryKind.Block;
                items.Add(pending);
                pending = null;
            }
        }
        return items;
    }

    public static void Export(IEnumerable<PlaylistItem> items, string filePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("#EXTM3U");
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.FilePath)) continue;
            // Los especiales tienen su propia gramática de línea.
            if (M3USpecial.TryWrite(item, sb)) continue;
            // The duration is rounded to whole seconds (2.6 s gives 3), and 0 or less is written
            // as -1.
            int seconds = (int)Math.Round(item.Duration.TotalSeconds);
            if (seconds <= 0) seconds = -1;
            // The " - " join matches the split in Parse, so artist and title come back apart.
            string title = string.IsNullOrWhiteSpace(item.Artist)
                ? item.DisplayTitle
                : $"{item.Artist} - {item.DisplayTitle}";
            sb.AppendLine($"#EXTINF:{seconds},{title}");
            if (item.IsLiveInput && item.InputId is { } inputId)
            {
                // Writing the tag before the URI lets Parse take the id from the tag; the hh:mm
                // format drops seconds, so 17:54:30 is saved as "17:54".
                sb.AppendLine($"{InputTag}{inputId}{(item.Until is { } u ? $";hasta={u:hh\\:mm}" : "")}");
                sb.AppendLine(InputUri + inputId);
            }
            else sb.AppendLine(item.FilePath);
        }
        // The whole text is written in one call and replaces any existing file.
        File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
    }
}
