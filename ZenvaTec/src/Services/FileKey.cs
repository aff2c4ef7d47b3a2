using System.IO;

namespace ZenvaTec.Services;

public readonly record struct FileKey(string Path, long Size, long WriteTicks)
{
    public static FileKey? Of(string path)
    {
        // Blank paths and anything containing "://" yield null, as do missing files or any
        // exception from FileInfo.
        if (string.IsNullOrWhiteSpace(path) || path.Contains("://")) return null;
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return null;
            return new FileKey(path, file.Length, file.LastWriteTimeUtc.Ticks);
        }
        catch { return null; }
    }

    /// <summary>
    /// Joins the three fields with '|', e.g. "a.txt|120|638000000000".
    /// </summary>
    public string Text => $"{Path}|{Size}|{WriteTicks}";

    /// <summary>
    /// Ignores Path and compares only size and write time.
    /// </summary>
    public bool Matches(long size, long writeTicks) => Size == size && WriteTicks == writeTicks;
}
