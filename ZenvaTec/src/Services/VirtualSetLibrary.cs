using SetLayer = ZenvaTec.Engine.Inputs.SetLayer;
using VirtualSetConfig = ZenvaTec.Engine.Inputs.VirtualSetConfig;

namespace ZenvaTec.Services;

/// <summary>Resultado de importar un set a la biblioteca del motor.</summary>
/// <param name="Name">Nombre de la carpeta del set.</param>
/// <param name="Source">De dónde venía (archivo o carpeta).</param>
/// <param name="Folder">Carpeta final dentro de Sets (null si falló).</param>
/// <param name="Error">Por qué no se pudo (null si sí).</param>
/// <param name="Notes">Aproximaciones propias del motor detectadas al leerlo.</param>
/// <param name="Layers">Pantallas detectadas.</param>
/// <param name="Boxes">Placas (cajas) usadas como disparador.</param>
/// <param name="UvMaps">Pantallas que dibujan distinto por mapa UV.</param>
/// <param name="AlreadyThere">Ya estaba importado con el mismo config.xml.</param>
public sealed record SetImportResult(
    string Name,
    string Source,
    string? Folder,
    string? Error,
    IReadOnlyList<string> Notes,
    int Layers,
    int Boxes,
    int UvMaps,
    bool AlreadyThere)
{
    public bool Ok => Error == null;
    /// <summary>
    /// A failed import is never counted as approximated, even though failed results can carry
    /// notes.
    /// </summary>
    public bool Approximated => Ok && Notes.Count > 0;
}

/// <summary>
/// Biblioteca de sets virtuales que el motor importa como <c>VirtualSetConfig</c>.
///
/// Los sets importados viven en la carpeta de datos de la app, en
/// <c>sets\&lt;nombre&gt;\</c>, con <c>config.xml</c> y los archivos que la
/// config referencia. Son portátiles: usan rutas relativas y se pueden copiar
/// a otro equipo.
/// </summary>
public static class VirtualSetLibrary
{
    /// <summary>Carpeta donde vive la biblioteca.</summary>
    public static string Folder => Path.Combine(App.AppDataPath, "sets");

    /// <summary>Todos los sets ya importados (los que no se pueden leer se
    /// omiten, no abortan la lista).</summary>
    public static List<VirtualSetConfig> List()
    {
        var sets = new List<VirtualSetConfig>();
        if (!Directory.Exists(Folder)) return sets;
        // Case-insensitive culture order keeps the list stable regardless of how the file system
        // returns folders.
        foreach (var dir in Directory.GetDirectories(Folder).OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase))
        {
            // Any folder that fails to load is skipped silently.
            try { sets.Add(VirtualSetConfig.Load(dir)); } catch { }
        }
        return sets;
    }

    /// <summary>
    /// Importa todo set que tenga config.xml en alguna carpeta bajo
    /// <paramref name="root"/>.
    /// </summary>
    public static List<SetImportResult> ImportAll(string root) =>
        Directory.EnumerateFiles(root, "config.xml", SearchOption.AllDirectories)
            .Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
            .Select(Import).ToList();

    /// <summary>
    /// Importa un set: una carpeta con config.xml o el config.xml directo.
    /// Copia solo lo que referencia la config (no la carpeta entera, que puede ser
    /// enorme), normaliza las rutas a relativas y guarda.
    /// </summary>
    public static SetImportResult Import(string source)
    {
        // Trimming the trailing separator keeps a path like "C:\x\Foo\" from giving an empty name.
        var name = Path.GetFileName(source.TrimEnd('\\', '/'));
        VirtualSetConfig config;
        try { config = VirtualSetConfig.Load(source); }
        catch (Exception ex) { return new(name, source, null, ex.Message, [], 0, 0, 0, false); }

        var notes = config.Approximations().ToList();
        var missing = config.MissingFiles();
        if (missing.Count > 0) notes.Add("faltan archivos: " + string.Join(", ", missing));
        // A set is usable only if at least one non-empty layer has a file that is present;
        // otherwise it fails but keeps its notes.
        if (config.Layers.Count(l => !l.IsEmpty && !missing.Contains(l.File, StringComparer.OrdinalIgnoreCase)) == 0)
            return new(name, source, null, "no tiene ninguna imagen que se pueda usar", notes, config.Layers.Count, 0, 0, false);

        try
        {
            // When the set is already there nothing is copied, but the result still counts as a
            // success.
            var (folder, already) = Destination(config);
            if (!already) Copy(config, folder);
            return new(name, source, folder, null, notes, config.Layers.Count,
                config.DefaultBoxes().Count, config.Layers.Count(l => l.UvMap != null), already);
        }
        catch (Exception ex)
        {
            // After a copy failure, the box and UV counts are reported as zero.
            return new(name, source, null, "no se pudo copiar: " + ex.Message, notes, config.Layers.Count, 0, 0, false);
        }
    }

    /// <summary>Carpeta destino. Si ya existe una con el mismo config.xml no se repite;
    /// si hay una con otro, se guarda bajo un nombre nuevo.</summary>
    private static (string Folder, bool Already) Destination(VirtualSetConfig config)
    {
        // Si la carpeta de origen ya está dentro de la biblioteca, ES el destino.
        var source = Path.GetFullPath(config.Folder);
        // The separator is appended so a sibling folder such as "sets2" does not match the "sets"
        // prefix.
        if (source.StartsWith(Path.GetFullPath(Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return (config.Folder, true);

        var xml = File.ReadAllText(config.PathOf("config.xml"));
        var baseName = SafeName(config.Name);
        // Tries "Name", then "Name (2)", "Name (3)"… It stops at the first free folder or at one
        // whose config.xml text is identical. A folder with a different or absent config.xml moves
        // on to the next number.
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(Folder, n == 1 ? baseName : $"{baseName} ({n})");
            var candidateXml = Path.Combine(candidate, "config.xml");
            if (!Directory.Exists(candidate)) return (candidate, false);
            if (File.Exists(candidateXml) && File.ReadAllText(candidateXml) == xml)
                return (candidate, true);
        }
    }

    private static string SafeName(string name)
    {
        // E.g. "Estudio: Noche." becomes "Estudio_ Noche" after the trailing dot is trimmed.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().TrimEnd('.');
        // A name that is empty or all dots becomes "Set".
        return name.Length > 0 ? name : "Set";
    }

    private static void Copy(VirtualSetConfig config, string folder)
    {
        // Files are copied into a sibling temp folder and moved into place at the end, so a failed
        // copy never leaves a partial set under the final name. A temp folder left by an earlier
        // failed run is cleared first.
        var temp = folder + ".copiando";
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);

        // config.xml and thumbnail.jpg are always attempted. A null UV map becomes "" and is
        // dropped, and repeated files are copied once.
        foreach (var rel in new[] { "config.xml", "thumbnail.jpg" }
            .Concat(config.Layers.SelectMany(l => new[] { l.File, l.UvMap ?? "" }))
            .Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Path.IsPathRooted(rel) || rel.Contains("..")) continue; // fuera del set: no se copia
            var src = config.PathOf(rel);
            // Missing sources are skipped here; Import has already listed them in the notes.
            if (!File.Exists(src)) continue;
            var dst = Path.Combine(temp, rel);
            // Relative paths may include subfolders, which must exist before copying.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, true);
        }
        Directory.Move(temp, folder);
    }

    /// <summary>Resumen legible de una tanda de importaciones para mostrarlo en un diálogo.</summary>
    public static string Report(IReadOnlyList<SetImportResult> results, int maxLines = 25)
    {
        var ok = results.Count(r => r.Ok);
        var approx = results.Count(r => r.Approximated);
        // Complete means imported with no notes at all.
        var full = results.Count(r => r.Ok && !r.Approximated);
        var uv = results.Count(r => r.Ok && r.UvMaps > 0);
        var failed = results.Count(r => !r.Ok);
        var again = results.Count(r => r.Ok && r.AlreadyThere);

        var lines = new List<string>
        {
            $"Se leyeron {results.Count} sets: {ok} importados ({again} ya estaban), {failed} con error.",
            $"Completos: {full}. Con aproximaciones: {approx}. Con pantallas por mapa UV: {uv}.",
        };
        // Errors are listed before approximations, so failures survive the line cap.
        var detail = results.Where(r => !r.Ok).Select(r => $"• {r.Name}: {r.Error}")
            .Concat(results.Where(r => r.Approximated).Select(r => $"• {r.Name}: {string.Join("; ", r.Notes)}"))
            .ToList();
        if (detail.Count > 0)
        {
            lines.Add("");
            lines.AddRange(detail.Take(maxLines));
            // E.g. 30 detail lines with maxLines 25 show 25 lines plus "… y 5 más".
            if (detail.Count > maxLines) lines.Add($"… y {detail.Count - maxLines} más (el detalle está en el registro).");
        }
        return string.Join(Environment.NewLine, lines);
    }
}
