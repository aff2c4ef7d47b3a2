using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Services;

/// <summary>
/// Armar el contenido de un bloque comercial a partir de archivos o de una lista guardada, para ejecutarlo por sí
/// solo.
/// </summary>
public static class BreakContent
{
    /// <summary>
    /// Blocks nested deeper are not expanded but counted as skipped: a list holding one file and a
    /// block pointing to itself yields 5 files and 1 skip.
    /// </summary>
    private const int MaxBlockDepth = 4; // corta bloques que se contienen a sí mismos

    /// <summary>Arma la tanda a partir de archivos ya elegidos, con la duración que se mide al elegir.</summary>
    public static CommercialBreak FromFiles(string name, IEnumerable<string> files, string logType,
        AfterBreak after, int rewindSeconds, Func<string, double> durationOf)
    {
        // SortOrder is zero-based and follows the order of files.
        var spots = files.Select((f, i) => new CommercialSpot
        {
            SortOrder = i,
            FilePath = f,
            Duration = SafeDuration(durationOf, f),
            LogType = logType,
        }).ToList();
        return new CommercialBreak { Name = name, Spots = spots, AfterBreak = after, RewindSeconds = rewindSeconds };
    }

    /// <summary>
    /// Los archivos de una lista guardada, los bloques comerciales incluidos (una tanda que llama a otra, o a sí
    /// misma, no se pierde). Omite y cuenta lo que no es un archivo.
    /// </summary>
    public static List<(string File, double Seconds)> FilesOfPlaylist(string m3uPath, out int skipped)
    {
        var files = new List<(string, double)>();
        var skip = 0;
        void Collect(string path, int depth)
        {
            foreach (var item in M3UParser.Parse(path))
            {
                // Files are neither checked for existence nor measured; the duration comes from
                // the playlist entry.
                if (item.EntryKind == PlaylistEntryKind.Block && depth < MaxBlockDepth)
                    Collect(item.FilePath, depth + 1);
                else if (item.EntryKind == PlaylistEntryKind.File && !string.IsNullOrWhiteSpace(item.FilePath))
                    files.Add((item.FilePath, item.Duration.TotalSeconds));
                else skip++;
            }
        }
        Collect(m3uPath, 0);
        // Counts non-file entries, files with blank paths and blocks past the depth limit.
        skipped = skip;
        return files;
    }

    /// <summary>La duración de un archivo. Que falte o falle no detiene a nadie.</summary>
    private static double SafeDuration(Func<string, double> durationOf, string file)
    {
        // A missing file gives 0 without calling durationOf; any exception also gives 0.
        try { return File.Exists(file) ? durationOf(file) : 0; } catch { return 0; }
    }
}
