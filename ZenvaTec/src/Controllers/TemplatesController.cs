using Microsoft.Win32;
using ZenvaTec.Dialogs;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;
using System.Windows;

namespace ZenvaTec.Controllers;

/// <summary>
/// Instances come only from For, which takes the view model and owner from a view, or from Create,
/// which is given them directly.
/// </summary>
public sealed class TemplatesController : Controller
{
    private TemplatesController(MainViewModel vm, Window owner) : base(vm, owner) { }

    public static TemplatesController For(FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new TemplatesController(vm, owner);
    }

    internal static TemplatesController Create(MainViewModel vm, Window owner) => new(vm, owner);

    public TitleTemplateService Service => Vm.TitleTemplates;
    public GraphicsService Graphics => Vm.Graphics;
    /// <summary>
    /// When settings hold no brand, a default one is created and kept in settings, so callers never
    /// get null. It is stored on disk at the next SaveSettings.
    /// </summary>
    public BrandTheme Brand => Vm.Settings.Brand ??= new BrandTheme();

    /// <summary>
    /// Abre la galería de plantillas. <paramref name="editing"/> es el gráfico que se
    /// edita; <paramref name="importSource"/>, una carpeta o un título de vMix que se importa.
    /// </summary>
    public void OpenGallery(TemplateGraphic? editing = null, string? importSource = null)
    {
        var settings = Vm.Settings;
        var win = new TemplateGalleryDialog(this, editing, importSource)
        {
            Owner = Owner,
            DataContext = Vm
        };
        // Zero or negative means no size was saved yet, so the dialog keeps its own default size.
        if (settings.TemplateGalleryWidth > 0 && settings.TemplateGalleryHeight > 0)
        {
            win.Width = settings.TemplateGalleryWidth;
            win.Height = settings.TemplateGalleryHeight;
        }
        Vm.Logger.Info(editing == null
            ? "Galería de plantillas abierta"
            : $"Galería de plantillas abierta para editar «{editing.Name}»");
        win.ShowDialog();
        // Guarda el tamaño con que se cerró (RestoreBounds si siguió maximizada):
        // la próxima vez se abre en ese tamaño, no en el mínimo de siempre.
        var size = win.WindowState == WindowState.Normal
            ? new Size(win.Width, win.Height) : win.RestoreBounds.Size;
        // Sizes are rounded before comparing, so settings are only rewritten when the size really
        // changed. For example, 812.4 x 600 against a stored 812 x 600 saves nothing.
        if (size.Width > 0 && size.Height > 0
            && (Math.Round(size.Width) != settings.TemplateGalleryWidth
                || Math.Round(size.Height) != settings.TemplateGalleryHeight))
        {
            settings.TemplateGalleryWidth = Math.Round(size.Width);
            settings.TemplateGalleryHeight = Math.Round(size.Height);
            Vm.SaveSettings();
        }
    }

    /// <summary>
    /// Abre los colores de la emisora. Guarda los cambios y vuelve a dibujar las
    /// miniaturas (están en caché) y los gráficos que están al aire.
    /// </summary>
    public bool EditBrand(Window? owner = null)
    {
        var dlg = new BrandThemeDialog(Brand) { Owner = owner ?? Owner };
        if (dlg.ShowDialog() != true) return false;
        Vm.Settings.Brand = dlg.Result;
        Vm.SaveSettings();
        // Cached thumbnails still show the old colours, so the cache is cleared before the
        // graphics are redrawn.
        TemplateThumbnails.Clear();
        Graphics.RefreshTemplates();
        Vm.Logger.Info($"Colores de la emisora: {dlg.Result.Primary} / {dlg.Result.Secondary} / {dlg.Result.Accent}, fuente {dlg.Result.FontFamily}");
        return true;
    }

    /// <summary>
    /// Abre el diseñador con una copia de la plantilla. Si se guarda, se guarda como
    /// plantilla del usuario y se devuelve. Las plantillas de vMix no se diseñan.
    /// </summary>
    public TitleTemplate? Design(Window owner, TitleTemplate template)
    {
        if (template.IsXaml)
        {
            ThemedMessageBox.Show(owner,
                "Título de vMix: se editan sus campos, no su diseño.",
                "Diseñador de plantillas", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        // The designer works on a clone, so cancelling it leaves the listed template untouched.
        var dlg = new TemplateDesignerDialog(TitleTemplateService.Clone(template), Brand) { Owner = owner };
        if (dlg.ShowDialog() != true) return null;
        var saved = dlg.Result;
        // This is read before SaveUserTemplate, which receives this same object.
        var wasBuiltIn = saved.BuiltIn;
        // Ids are captured before saving. A saved built-in is then found as the first id that was
        // not there before. The result is null if no new id appears.
        var before = Service.All().Select(t => t.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            Service.SaveUserTemplate(saved);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(owner, "No se pudo guardar la plantilla.\n" + ex.Message,
                "Plantillas", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        // Una integrada se guarda como plantilla nueva del usuario; la integrada queda intacta.
        TemplateThumbnails.Clear();
        var all = Service.All();
        return wasBuiltIn
            ? all.FirstOrDefault(t => !before.Contains(t.Id))   // la copia del usuario, recién creada
            : Service.Find(saved.Id);
    }

    /// <summary>
    /// Borra una plantilla del usuario. Las que traen en serie no se borran. Si
    /// hay gráficos usándola, no salen mientras no se les cambie de plantilla, así
    /// que habrá que elegir otra en cada uno.
    /// </summary>
    public bool DeleteTemplate(Window owner, TitleTemplate template)
    {
        if (template.BuiltIn) return false;
        // Ids are compared ignoring case, as in the other template lookups.
        var usedBy = Graphics.TemplateGraphics.Count(g => string.Equals(g.TemplateId, template.Id, StringComparison.OrdinalIgnoreCase));
        var message = $"¿Borrar la plantilla «{template.Name}»?"
            + (usedBy > 0 ? $"\n\n{usedBy} gráfico(s) la usan: no podrán salir al aire hasta que los cambies a otra plantilla."
                          : "");
        if (ThemedMessageBox.Show(owner, message, "Borrar plantilla",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;
        // Graphics that use the template keep its id. Nothing here moves them to another template.
        Service.DeleteUserTemplate(template.Id);
        TemplateThumbnails.Clear();
        return true;
    }

    /// <summary>
    /// Guarda la edición de un gráfico. Sin existente crea uno nuevo en la lista de
    /// gráficos de plantilla (apagado); uno al aire se sustituye en pantalla.
    /// </summary>
    public TemplateGraphic? Save(Window owner, TitleTemplate template, IDictionary<string, string> values,
        double durationSec, TemplateGraphic? existing)
    {
        var graphics = Graphics;
        if (existing == null)
        {
            // The limit is checked before anything is built. When adding is not allowed, nothing
            // changes and null is returned.
            if (!GraphicsController.Create(Vm, owner).CanAdd()) return null;
            existing = new TemplateGraphic { Id = DateTime.Now.Ticks };
            Fill(existing, template, values, durationSec);
            graphics.TemplateGraphics.Add(existing);
            Vm.Logger.Info($"Gráfico agregado (apagado): Plantilla «{existing.Name}»");
        }
        else
        {
            Fill(existing, template, values, durationSec);
            // Only edits of an existing graphic notify. A new graphic is added to the list
            // instead.
            existing.NotifyEdited();
            // Only a graphic that is on air is redrawn. For an inactive one, the change is only
            // stored.
            if (existing.IsActive) graphics.ShowTemplate(existing);
            Vm.Logger.Info($"Gráfico editado: Plantilla «{existing.Name}»");
        }
        // The whole list is written in both cases.
        Vm.Storage.SaveTemplateGraphics(graphics.TemplateGraphics);
        return existing;
    }

    public void GoLive(TemplateGraphic graphic)
    {
        // Toggle would take an active graphic off the air, so an active one is only redrawn with
        // its new contents.
        if (graphic.IsActive) Graphics.ShowTemplate(graphic);
        else GraphicsController.Create(Vm, Owner).Toggle(graphic);
        // After going live, the preview is cleared with no draft.
        Graphics.ClearPreview(null);
    }

    public void TakeOff(TemplateGraphic graphic)
    {
        // Only an active graphic is toggled, so calling this on one that is off does nothing.
        if (graphic.IsActive) GraphicsController.Create(Vm, Owner).Toggle(graphic);
    }

    /// <summary>La vista previa muestra el gráfico como quedará: el del editor a medio editar.</summary>
    public void ShowInPreview(TemplateGraphic draft) => Graphics.ShowInPreview(draft);
    /// <summary>Lo que se escribe reemplaza la vista previa en vivo.</summary>
    public void PreviewEdited(TemplateGraphic draft) => Graphics.PreviewEdited(draft);
    /// <summary>Se cierra el editor: la vista previa vuelve a mostrar lo que sale al aire.</summary>
    public void ClearPreview(TemplateGraphic? draft) => Graphics.ClearPreview(draft);

    private static void Fill(TemplateGraphic target, TitleTemplate template, IDictionary<string, string> values, double durationSec)
    {
        target.TemplateId = template.Id;
        // The values are copied, so later changes to the caller's dictionary do not reach the
        // graphic.
        target.Values = new Dictionary<string, string>(values);
        // A negative duration becomes 0. For example, -5 gives 0.
        target.DurationSec = Math.Max(0, durationSec);
        target.Name = NameFor(template, values);
    }

    /// <summary>Nombre cómodo para la lista: plantilla + primer campo con texto.</summary>
    public static string NameFor(TitleTemplate template, IDictionary<string, string> values)
    {
        // Image fields are skipped. A field with no value falls back to its default, and the first
        // non-blank text wins.
        var contenido = template.Fields
            .Where(f => f.Kind != "Image")
            .Select(f => values.TryGetValue(f.Key, out var v) ? v : f.Default)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        if (string.IsNullOrWhiteSpace(contenido)) return template.Name;
        // Line breaks are removed so the name fits on one list line. For example, "a\r\nb" becomes
        // "a b".
        contenido = contenido.Replace('\n', ' ').Replace("\r", "").Trim();
        // Long text is cut to 40 characters, trailing spaces are trimmed, and "…" is added. A
        // 50-character text keeps its first 40.
        if (contenido.Length > 40) contenido = contenido[..40].TrimEnd() + "…";
        return template.Name + ": " + contenido;
    }

    // ---- Importación de títulos de vMix -----------------------------------

    /// <summary>
    /// Desde el menú: siempre una carpeta.
    /// </summary>
    public void ImportVmixFromMenu()
    {
        var source = ChooseVmixSource(Owner, file: false);
        // A null source means the user cancelled, and then no gallery opens.
        if (source != null) OpenGallery(importSource: source);
    }

    /// <summary>
    /// Lo que elige el usuario: una carpeta de títulos, o (con <paramref name="file"/>)
    /// un solo .xaml.
    /// </summary>
    public string? ChooseVmixSource(Window? owner, bool file)
    {
        if (file)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Títulos de vMix (*.xaml)|*.xaml",
                Title = "Importar un título de vMix"
            };
            return dlg.ShowDialog(owner) == true ? dlg.FileName : null;
        }
        var folder = new OpenFolderDialog { Title = "Carpeta con los títulos de vMix (.xaml)" };
        return folder.ShowDialog(owner) == true ? folder.FolderName : null;
    }

    /// <summary>
    /// Copia los <paramref name="source"/> (una carpeta o un .xaml) al almacén de
    /// plantillas de vMix y avisa del resultado.
    /// </summary>
    public async Task<VmixImportReport?> ImportVmixAsync(Window owner, string source,
        IProgress<(int Done, int Total)>? progress)
    {
        Vm.Logger.Info("Importando títulos de vMix desde " + source);
        VmixImportReport report;
        try
        {
            // If the copy throws, nothing is registered and null is returned.
            report = await VmixTitleImporter.ImportAsync(source, Service.VmixFolder, progress);
        }
        catch (Exception ex)
        {
            Vm.Logger.Error("No se pudieron importar los títulos de vMix de " + source, ex);
            ThemedMessageBox.Show(owner, "No se pudieron importar los títulos.\n" + ex.Message,
                "Títulos de vMix", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        try
        {
            // If this fails, the copied files stay in VmixFolder without being registered. The
            // result is null, the same as for a failed copy.
            Service.RegisterVmixTitles(report.Imported);
        }
        catch (Exception ex)
        {
            Vm.Logger.Error("No se pudo guardar el índice de títulos de vMix", ex);
            ThemedMessageBox.Show(owner, "Los títulos se copiaron pero no se pudieron registrar.\n" + ex.Message,
                "Títulos de vMix", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        var summary = $"Se importaron {report.Imported.Count} de {report.Total}"
            + (report.Failed.Count > 0 ? $"; {report.Failed.Count} no se pudieron leer" : "");
        Vm.Logger.Info($"Títulos de vMix: {summary} (avisos: {report.Warnings.Count}; sin dibujo: {report.Blank.Count}). Detalle: {report.DetailPath}");
        foreach (var (archivo, motivo) in report.Failed)
            Vm.Logger.Warn($"Título de vMix no importado: {archivo}: {motivo}");

        // The detail is offered only when there is a detail file and something to report:
        // failures, warnings or titles with nothing drawn.
        var hayDetalle = report.DetailPath.Length > 0
            && (report.Failed.Count > 0 || report.Warnings.Count > 0 || report.Blank.Count > 0);
        var text = summary + (hayDetalle ? " (ver detalle)." : ".");
        // At most 8 failures are listed. For example, 11 failures give 8 lines plus "… y 3 más".
        if (report.Failed.Count > 0)
            text += "\n\n" + string.Join("\n", report.Failed.Take(8).Select(f => $"• {f.File}: {f.Problem}"))
                 + (report.Failed.Count > 8 ? $"\n• … y {report.Failed.Count - 8} más" : "");
        if (report.Warnings.Count > 0)
            text += $"\n\n{report.Warnings.Count} aviso(s): fuentes que no están instaladas o imágenes que faltan (salen igual).";

        if (hayDetalle)
        {
            text += "\n\n¿Ver el detalle?";
            if (ThemedMessageBox.Show(owner, text, "Títulos de vMix",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try
                {
                    // Shell execute opens the detail file with its associated program. A failure
                    // here is only logged and the report is still returned.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(report.DetailPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Vm.Logger.Warn("No se pudo abrir el detalle: " + ex.Message);
                }
            }
        }
        else
        {
            ThemedMessageBox.Show(owner, text, "Títulos de vMix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return report;
    }
}
