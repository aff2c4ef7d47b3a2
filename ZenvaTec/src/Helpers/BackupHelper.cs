using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ZenvaTec.Helpers;

/// <summary>
/// Empaqueta el código fuente del proyecto (.cs, .xaml, .csproj, .sln)
///  en un ZIP con fecha dentro de la carpeta backups/ del propio proyecto.
///  No comprime bin/, obj/ ni otros binarios.
/// </summary>
public static class BackupHelper
{
    // Carpetas que no se incluyen en el backup
    private static readonly string[] ExcludeDirs = { "bin", "obj", "backups", "Tools", ".vs" };

    // Extensiones de código fuente
    private static readonly string[] IncludeExtensions =
        { ".cs", ".xaml", ".csproj", ".sln", ".md", ".json", ".ico", ".ps1" };

    /// <summary>
    /// Crea backup/zenvatec_src_YYYYMMDD_HHMMSS.zip dentro de la carpeta backups del proyecto.
    /// </summary>
    public static string CreateBackup(string projectDir, int maxBackups = 10)
    {
        string backupDir = Path.Combine(projectDir, "backups");
        Directory.CreateDirectory(backupDir);

        // The stamp has one-second resolution. ZipFile.Open in Create mode throws if a zip with
        // the same name already exists.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string zipPath = Path.Combine(backupDir, "zenvatec_src_" + stamp + ".zip");

        using (var archive = System.IO.Compression.ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Walks every subfolder, including bin and obj. Excluded folders are filtered per file
            // below.
            foreach (string file in Directory.GetFiles(projectDir, "*.*", SearchOption.AllDirectories))
            {
                // Saltar si la ruta contiene alguna carpeta excluida
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Case-insensitive, since ext was lower-cased. Previous .zip backups never match
                // this list.
                if (!IncludeExtensions.Contains(ext)) continue;

                // projectDir must be passed without a trailing separator, or the first character
                // of every relative path is lost.
                string relativePath = file.Substring(projectDir.Length + 1);
                // Matches whole folder names at any depth, case-insensitively. "src/bin/x.cs" is
                // skipped, but "objects/x.cs" is kept.
                bool excluded = ExcludeDirs.Any(d =>
                    relativePath.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    relativePath.StartsWith(d + "/", StringComparison.OrdinalIgnoreCase) ||
                    relativePath.Contains(Path.DirectorySeparatorChar + d + Path.DirectorySeparatorChar) ||
                    relativePath.Contains("/" + d + "/"));
                if (excluded) continue;

                // Entry names always use forward slashes, whatever the platform separator.
                string entryName = relativePath.Replace('\\', '/');
                archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
            }
        }

        // Pruning runs after the new zip is written, so the new zip counts toward maxBackups.
        CleanOldBackups(backupDir, maxBackups);
        return zipPath;
    }

    private static void CleanOldBackups(string backupDir, int keep)
    {
        // Any failure stops pruning, and the remaining old zips stay until the next backup.
        try
        {
            // Names sort newest first because the stamp is yyyyMMdd_HHmmss. With 12 zips and keep
            // 10, the two oldest are deleted; with keep 0 or less, all are deleted.
            var old = Directory.GetFiles(backupDir, "zenvatec_src_*.zip")
                .OrderByDescending(f => f)
                .Skip(keep);
            foreach (var file in old)
                File.Delete(file);
        }
        catch { /* ignorar si está abierto */ }
    }
}
