using System.IO;

namespace ZenvaTec.Services;

/// <summary>
/// Localiza un archivo del que se perdió la pista porque lo movieron. Las pistas de búsqueda van en orden:
/// primero las reubicaciones ya aprendidas; después el mismo camino en otra unidad; después la otra unidad
/// subiendo niveles de carpeta; en último lugar, las carpetas conocidas de otras pistas.
/// <para>Todo síncrono y tolerante a fallas: una unidad desconectada puede tirar IOException, y una
/// excepción en un iterador lazy aborta toda la búsqueda — por eso todo paso por unidad que pueda no
/// existir está dentro de try/catch.</para>
/// </summary>
public static class MovedFileFinder
{
    /// <summary>Máximo de reubicaciones aprendidas que se conservan.</summary>
    public const int MaxLearned = 20;

    /// <summary>Máximo de carpetas conocidas de otras pistas que se consultan.</summary>
    public const int MaxKnownFolders = 30;

    /// <summary>Busca el archivo ausente. Devuelve lo hallado, o null si no apareció; cancelable.</summary>
    public static Found? Find(string missingPath, IReadOnlyList<ZenvaTec.Models.MovedFolder> learned,
                              IReadOnlyList<string> knownFolders, CancellationToken token)
    {
        // Invalid path characters can make the path helpers throw, so any failure here ends the
        // search with null.
        string? folder, name;
        try
        {
            // GetDirectoryName devuelve null para una raíz pelada («D:»).
            folder = Path.GetDirectoryName(missingPath);
            name = Path.GetFileName(missingPath);
        }
        catch { return null; }
        // A path with no file name, such as a bare drive root, has nothing to look for.
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name)) return null;

        // Seen evita consultar dos veces una misma ruta armada por dos tácticas.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { missingPath };
        // Candidates is lazy: drives are listed only once no learned mapping has matched, and
        // cancellation is checked between candidates.
        foreach (var (candidate, how) in Candidates(missingPath, folder, name, learned, knownFolders))
        {
            if (token.IsCancellationRequested) return null;
            // Seeding seen with missingPath means the original location is never probed again when
            // a strategy rebuilds it.
            if (!seen.Add(candidate)) continue;
            // OldFolder and NewFolder are returned so the caller can record this move as a learned
            // relocation.
            if (Exists(candidate)) return new Found(candidate, folder, Path.GetDirectoryName(candidate) ?? "", how);
        }
        return null;
    }

    /// <summary>Aplica un movimiento sobre una ruta, tolerante en la forma de las barras. El chequeo de
    /// límite de carpeta evita que «D:\Video\Serie extra» dispare una reubicación pensada para
    /// «D:\Video\Serie». Null si la pista no vive bajo la carpeta movida.</summary>
    public static string? MapMoved(string? path, string? oldFolder, string? newFolder)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(oldFolder)) return null;
        var oldF = oldFolder.TrimEnd('\\', '/');
        if (!path.StartsWith(oldF, StringComparison.OrdinalIgnoreCase)) return null;
        // Example: old "D:\Video\Serie", path "D:\Video\Serie extra\a.mp4" gives ' ' at the
        // boundary, so null. A path equal to the folder itself is also rejected.
        if (path.Length <= oldF.Length || (path[oldF.Length] != '\\' && path[oldF.Length] != '/')) return null;
        // newFolder must be non-null once the prefix matches. Example: "D:\Video\Serie\a.mp4", old
        // "D:\Video\Serie\", new "E:\Archivo" gives "E:\Archivo\a.mp4".
        return newFolder!.TrimEnd('\\', '/') + path[oldF.Length..];
    }

    /// <summary>Candidatos en orden de confianza.</summary>
    private static IEnumerable<(string Path, string How)> Candidates(string missingPath, string folder,
                                                                     string name, IReadOnlyList<ZenvaTec.Models.MovedFolder> learned,
                                                                     IReadOnlyList<string> knownFolders)
    {
        // 1 — Lo aprendido: ya se vio el mismo movimiento acá o en otra pista.
        foreach (var ml in learned)
        {
            var mapped = MapMoved(missingPath, ml.OldFolder, ml.NewFolder);
            if (mapped is not null) yield return (mapped, "reubicación aprendida");
        }

        // 2 — La misma ruta en otra unidad.
        var root = SafeRoot(missingPath);
        // Only roots like "C:\" qualify. UNC roots and drive-relative "C:" skip steps 2 and 3 and
        // go straight to known folders.
        if (root is { Length: 3 } && root[1] == ':')
        {
            var segs = folder[root.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            // The drive list is read once and reused by steps 2 and 3. It includes the original
            // drive.
            var drives = ReadyDrives();
            foreach (var d in drives)
                yield return (Path.Combine(d, string.Join('\\', segs), name), "otra unidad");

            // 3 — Otra unidad subiendo niveles: primero quitando segmentos del final, después quitando
            // segmentos del principio.
            for (var keep = segs.Length - 1; keep >= 0; keep--)
                foreach (var d in drives)
                    yield return (Path.Combine(d, string.Join('\\', segs.Take(keep)), name), "subiendo niveles");
            // For segs [A,B,C], the loop above yields A\B, A, then the drive root. This one yields
            // B\C, then C. It stops before Length because the root was already tried.
            for (var keep = 1; keep < segs.Length; keep++)
                foreach (var d in drives)
                    yield return (Path.Combine(d, string.Join('\\', segs.Skip(keep)), name), "subiendo niveles");
        }

        // 4 — Las carpetas de otras pistas, salvo la propia.
        foreach (var p in knownFolders)
            if (!string.Equals(p, folder, StringComparison.OrdinalIgnoreCase))
                yield return (Path.Combine(p, name), "carpeta de otra pista");
    }

    /// <summary>«C:\» de «C:\tmp\x.mp3», «\\srv\share» de «\\srv\share\x.mp3»; null si la ruta no es
    /// válida.</summary>
    private static string? SafeRoot(string path)
    {
        // A null root skips the drive-based steps.
        try { return Path.GetPathRoot(path); }
        catch { return null; }
    }

    /// <summary>Unidades fijas o removibles listas para leer — nunca una red. GetDrives mismo puede tirar
    /// ante una letra fantasma; en ese caso se devuelve lo juntado hasta ahí.</summary>
    private static List<string> ReadyDrives()
    {
        var list = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Network, optical and RAM drives are excluded by type before IsReady is read.
                    if ((d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && d.IsReady)
                        list.Add(d.RootDirectory.FullName);
                }
                catch { } // Medio sacado a mitad de camino.
            }
        }
        catch { }
        return list;
    }

    /// <summary>File.Exists protegido: cualquier falla cuenta como ausente.</summary>
    private static bool Exists(string path)
    {
        // Failing here moves on to the next candidate instead of aborting the lazy iteration.
        try { return File.Exists(path); }
        catch { return false; }
    }

    /// <param name="How">Cómo se halló — distingue el acierto seguro de uno por mapeo.</param>
    public sealed record Found(string NewPath, string OldFolder, string NewFolder, string How);
}
