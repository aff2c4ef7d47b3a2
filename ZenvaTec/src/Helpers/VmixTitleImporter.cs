/*
 * Imports vMix title files into a profile folder: it copies either one .xaml with the resource
 * files beside it or a whole folder tree, then loads each copied .xaml, checks its animations and
 * whether it draws anything, and turns it into a list entry. ImportAsync runs the synchronous
 * Import on its own STA thread and hands back the report through a task. Import fills one
 * VmixImportReport as it goes, and Verify may clear or drop storyboard names on the VmixTitleInfo,
 * so Entry must run after Verify to pick up the surviving names. A UTF-8 text copy of the report
 * is written into the destination folder at the end.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.Helpers;

/// <summary>
/// Resultado de la importación: lo que entró, lo que no, y por qué.
/// </summary>
public sealed class VmixImportReport
{
    public List<VmixTitleEntry> Imported { get; } = new();
    public List<(string File, string Problem)> Failed { get; } = new();
    public List<(string File, string Note)> Warnings { get; } = new();
    /// <summary>
    /// Counts .xaml files whose copy failed plus every .xaml copied, so Imported.Count out of Total
    /// is the success ratio shown in the report.
    /// </summary>
    public int Total { get; set; }

    /// <summary>Carpeta donde quedó el paquete importado.</summary>
    public string Destination { get; set; } = "";

    /// <summary>Archivo de texto con este informe completo.</summary>
    public string DetailPath { get; set; } = "";

    /// <summary>Títulos que se leen sin error pero no dibujan nada al terminar la entrada.</summary>
    public List<string> Blank { get; } = new();
}

/// <summary>
/// Importa títulos hechos con vMix: copia un .xaml suelto (con los recursos de
/// su carpeta) o una carpeta entera al VmixFolder del perfil y lee cada .xaml
/// como una entrada de la lista. Los que no se pueden leer quedan en el informe.
/// </summary>
public static class VmixTitleImporter
{
    /// <summary>
    /// Procesa en un hilo STA aparte, que WPF necesita para cargar y dibujar
    /// los títulos sin ocupar el hilo de la interfaz.
    /// </summary>
    public static Task<VmixImportReport> ImportAsync(string source, string vmixFolder, IProgress<(int Done, int Of)>? progress)
    {
        // The worker thread completes this source, so the caller can await the result without
        // blocking the UI thread.
        var tcs = new TaskCompletionSource<VmixImportReport>();
        var thread = new Thread(() =>
        {
            // The finally shuts down this thread's dispatcher (Dispatcher.CurrentDispatcher
            // creates one if none exists) whether Import returned or threw.
            try { tcs.SetResult(Import(source, vmixFolder, progress)); }
            catch (Exception ex) { tcs.SetException(ex); }
            finally { System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "Importar títulos de vMix" };
        // The apartment state must be set before Start; WPF elements need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private static VmixImportReport Import(string source, string vmixFolder, IProgress<(int Done, int Of)>? progress)
    {
        // An existing file path means single-title mode; anything else is taken as a folder,
        // trimmed of a trailing separator so that "C:\Titles\Lower\" gives folder name "Lower".
        bool singleFile = File.Exists(source);
        string root = singleFile
            ? Path.GetDirectoryName(Path.GetFullPath(source))!
            : Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);

        string folderName = SafeFolder(Path.GetFileName(root));
        string destination = Path.Combine(vmixFolder, folderName);

        var report = new VmixImportReport { Destination = destination };
        var files = new List<string>();

        if (!singleFile)
        {
            // Folder mode walks every subfolder and keeps only the extensions in Copied, so
            // subfolders are rebuilt under the destination.
            files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                             .Where(f => Copied.Contains(Path.GetExtension(f))).ToList();
        }
        else
        {
            // Single-file mode looks only at the top level of the file's folder and takes
            // resources plus the chosen .xaml; other .xaml files there are skipped.
            files = Directory.EnumerateFiles(root)
                .Where(f => IsResource(f) || PathEq(f, source)).ToList();
        }

        var copied = new List<string>();
        foreach (string file in files)
        {
            string relative = Path.GetRelativePath(root, file);
            string target = Path.Combine(destination, relative);
            bool isXaml = Path.GetExtension(file).Equals(".xaml", StringComparison.OrdinalIgnoreCase);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Re-importing from inside the destination makes source and target the same file,
                // and copying a file onto itself would throw.
                if (!PathEq(file, target))
                    File.Copy(file, target, overwrite: true);
                if (isXaml)
                    copied.Add(target);
            }
            catch (Exception ex)
            {
                // A .xaml that failed to copy never reaches the copied list, so it is counted
                // here; a resource that failed only becomes a warning.
                if (isXaml)
                {
                    report.Failed.Add((relative, $"no se pudo copiar ({ex.Message})"));
                    report.Total++;
                }
                else report.Warnings.Add((relative, $"no se pudo copiar ({ex.Message})"));
            }
        }

        report.Total += copied.Count;

        int done = 0;
        foreach (string xaml in copied)
        {
            string rel = Path.GetRelativePath(destination, xaml);
            try
            {
                // Any read error thrown here skips the warnings below, and the title lands in
                // Failed instead of Imported.
                var info = VmixTitle.Info(xaml);
                // A blank title is still imported; it is only listed in Blank.
                if (!Verify(info, out var note))
                    report.Blank.Add(rel);

                foreach (string media in info.MissingFiles)
                    report.Warnings.Add((rel, $"falta la imagen «{media}» (sale sin ella)"));
                foreach (string font in info.Fonts.Where(f => !FontInstalled(f)))
                    report.Warnings.Add((rel, $"la fuente «{font}» no está instalada (sale con otra)"));
                if (note != null)
                    report.Warnings.Add((rel, note));

                // Entry runs after Verify so that In and Out use the storyboard names that
                // survived the check.
                report.Imported.Add(Entry(xaml, vmixFolder, folderName, singleFile, info));
            }
            catch (VmixXamlException ex)
            {
                report.Failed.Add((rel, ex.Message));
            }
            catch (Exception ex)
            {
                report.Failed.Add((rel, $"error inesperado: {ex.Message}"));
            }
            // Progress counts only copied .xaml files and advances after each one, whether it
            // succeeded or failed.
            progress?.Report((++done, copied.Count));
        }

        // Lo que no entró queda escrito para revisarlo, no solo contado.
        report.DetailPath = Path.Combine(destination, "informe.txt");
        // UTF8Encoding(true) writes a byte-order mark; if the file can't be written, DetailPath is
        // left empty rather than failing the whole import.
        try { File.WriteAllText(report.DetailPath, Detail(report, source), new UTF8Encoding(true)); }
        catch (Exception) { report.DetailPath = ""; }
        return report;
    }

    /// <summary>
    /// Comprueba que las animaciones del título funcionen (las que fallan se
    /// quitan y quedan anotadas) y que, con la entrada terminada, el título
    /// dibuje algo visible.
    /// </summary>
    private static bool Verify(VmixTitleInfo info, out string? storyboardNote)
    {
        storyboardNote = null;

        // The first load uses the title as read, so a failing entrance animation shows up here.
        var element = VmixTitle.Load(info);

        // Si la entrada no anima, se quita y el título entra con fundido.
        try { VmixTitle.ShowFinal(element, info); }
        catch (Exception ex)
        {
            storyboardNote = $"la entrada «{info.InStoryboard}» no anima ({ex.Message}): entra con fundido";
            info.InStoryboard = null;
        }

        // The out storyboard joins the loops in one pass, with nulls filtered out; ToList takes a
        // snapshot because the loop removes failing keys from LoopStoryboards.
        foreach (string key in new[] { info.OutStoryboard }.Concat(info.LoopStoryboards).Where(k => k != null).ToList())
        {
            try
            {
                var board = VmixTitle.Board(element, key);
                if (board == null) continue;
                // Starting and removing the board only proves it runs on this element; each
                // failure overwrites storyboardNote, so the last one is what gets reported.
                board.Begin(element, isControllable: true);
                board.Remove(element);
            }
            catch (Exception ex)
            {
                storyboardNote = $"la animación «{key}» no funciona ({ex.Message}): se omite";
                if (key == info.OutStoryboard) info.OutStoryboard = null;
                else info.LoopStoryboards.Remove(key);
            }
        }

        // The title is loaded again from the cleaned info so that dropped animations play no part
        // in the render check; ShowFinal errors are ignored this time.
        element = VmixTitle.Load(info);
        try { VmixTitle.ShowFinal(element, info); }
        catch (Exception) { }
        var host = VmixTitle.Host(element);
        host.Measure(new Size(TemplateRenderer.Width, TemplateRenderer.Height));
        host.Arrange(new Rect(0, 0, TemplateRenderer.Width, TemplateRenderer.Height));
        host.UpdateLayout();

        const int w = 192, h = 108;
        // At 9.6 DPI each bitmap pixel covers 10 device-independent units, so the 192×108 bitmap
        // samples a 1920×1080 area at one tenth scale.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96 / 10.0, 96 / 10.0, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(host);
        var px = new byte[w * h * 4];
        bmp.CopyPixels(px, w * 4, 0);
        // In Pbgra32 the alpha is byte 3 of each 4, so the loop starts at 3 and steps by 4; one
        // pixel with alpha above 8 out of 255 counts as visible.
        for (int i = 3; i < px.Length; i += 4)
            if (px[i] > 8)
                return true;
        return false;
    }

    private static VmixTitleEntry Entry(string xaml, string vmixFolder, string folderName, bool single, VmixTitleInfo info)
    {
        // The path relative to vmixFolder includes folderName and serves both as the stored File
        // and as the input to the ID hash.
        string rel = Path.GetRelativePath(vmixFolder, xaml);
        // The subfolder path within the import folder, or empty for top-level files; for
        // "News\Sports\Score.xaml" it is "News\Sports", giving the category "News".
        string inside = Path.GetDirectoryName(Path.GetRelativePath(Path.Combine(vmixFolder, folderName), xaml)) ?? "";
        // A thumbnail is looked for next to the title as "Score.xaml.jpg" first, then
        // "Score.xaml.png".
        string preview = new[] { xaml + ".jpg", xaml + ".png" }.FirstOrDefault(File.Exists) ?? "";
        return new VmixTitleEntry
        {
            Id = StableId(rel),
            Name = Path.GetFileNameWithoutExtension(xaml).Trim(),
            Category = single ? "Importados" : inside.Length > 0 ? inside.Split(Path.DirectorySeparatorChar)[0] : folderName,
            File = rel,
            Thumbnail = preview.Length > 0 ? Path.GetRelativePath(vmixFolder, preview) : "",
            Fields = info.Fields,
            In = info.InStoryboard ?? "",
            Out = info.OutStoryboard ?? "",
            Imported = DateTime.Now
        };
    }

    /// <summary>Estable entre importaciones.</summary>
    private static string StableId(string rel)
    {
        // SHA-1 of the lowercased path, first 4 bytes as 8 lowercase hex digits; the same file
        // gets the same ID on every import, and paths that differ only in casing share an ID.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(rel.ToLowerInvariant())), 0, 4).ToLowerInvariant();
        string baseName = TitleTemplateService.SafeId(Path.GetFileNameWithoutExtension(rel));
        // The readable part is cut to 40 characters and loses any dash left at either end of the
        // cut.
        if (baseName.Length > 40) baseName = baseName[..40].Trim('-');
        return $"vmix-{baseName}-{hash}";
    }

    private static string Detail(VmixImportReport r, string source)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Importación de títulos de vMix — {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Origen: {source}");
        sb.AppendLine($"Destino: {r.Destination}");
        sb.AppendLine($"Se importaron {r.Imported.Count} de {r.Total}; {r.Failed.Count} no se pudieron leer.");
        if (r.Failed.Count > 0)
        {
            sb.AppendLine().AppendLine("No se pudieron leer:");
            foreach (var (file, problem) in r.Failed)
                sb.AppendLine($"  {file}: {problem}");
        }
        if (r.Blank.Count > 0)
        {
            sb.AppendLine().AppendLine("Se leyeron pero no dibujan nada con la entrada terminada:");
            foreach (string file in r.Blank)
                sb.AppendLine($"  {file}");
        }
        if (r.Warnings.Count > 0)
        {
            sb.AppendLine().AppendLine("Avisos (el título se importó igual):");
            foreach (var (file, note) in r.Warnings)
                sb.AppendLine($"  {file}: {note}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Filled on the first FontInstalled call and then reused for the rest of the process.
    /// </summary>
    private static HashSet<string>? _installed;

    /// <summary>Familias de la máquina; las de ruta embebida (con '#') cuentan como instaladas.</summary>
    private static bool FontInstalled(string family)
    {
        _installed ??= new HashSet<string>(
            System.Windows.Media.Fonts.SystemFontFamilies.SelectMany(f => f.FamilyNames.Values),
            StringComparer.OrdinalIgnoreCase);
        // A family may be a comma-separated fallback list; it passes if any entry is empty,
        // installed, or contains '#'.
        return family.Split(',').Select(f => f.Trim())
                     .Any(f => f.Length == 0 || _installed.Contains(f) || f.Contains('#'));
    }

    private static bool IsResource(string f) =>
        Copied.Contains(Path.GetExtension(f)) && !Path.GetExtension(f).Equals(".xaml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both paths are made absolute first and compared ignoring case.
    /// </summary>
    private static bool PathEq(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static string SafeFolder(string? name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become '_', then spaces and dots are trimmed from both
        // ends.
        string clean = new string([.. (name ?? "").Select(c => bad.Contains(c) ? '_' : c)]).Trim().Trim('.');
        return clean.Length == 0 ? "importados" : clean;
    }

    /// <summary>
    /// Extensions that are copied, compared ignoring case; everything except .xaml counts as a
    /// resource.
    /// </summary>
    private static readonly HashSet<string> Copied = new(StringComparer.OrdinalIgnoreCase)
        { ".xaml", ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico",
          ".ttf", ".otf" };
}

/// <summary>
/// Thrown for problems reading a title; Import reports its message as is, without the "unexpected
/// error" prefix.
/// </summary>
public sealed class VmixXamlException(string message) : Exception(message);

/// <summary>
/// Lo que se lee de un .xaml de vMix para mostrarlo y animarlo.
/// </summary>
public sealed class VmixTitleInfo
{
    public required string Path { get; init; }
    public required string Xaml { get; init; }
    public List<TemplateField> Fields { get; } = new();
    /// <summary>
    /// Settable because Verify clears it when the entrance animation fails.
    /// </summary>
    public string? InStoryboard { get; set; }
    public string? OutStoryboard { get; set; }
    public List<string> LoopStoryboards { get; } = new();
    public List<string> MissingFiles { get; } = new();

    /// <summary>Familias de letra que pide el título.</summary>
    public List<string> Fonts { get; } = new();
}
