using System.Collections;
using System.IO;
using System.Windows;
using ZenvaTec.Dialogs;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Controllers;

/// <summary>
/// Flujo completo de los gráficos de pantalla: agregar (pidiendo la imagen si hace falta),
/// editar, mostrar/ocultar ESTE gráfico y borrarlo.
///
/// Los tipos (logo, título, banner, marquesina, reloj y plantilla) comparten el comportamiento
/// y sólo varían en pocas cosas: la colección del servicio, cómo se muestran, cómo se ocultan,
/// cómo se guardan y con qué se editan. Eso vive en la tabla <see cref="_kinds"/>; ningún
/// diálogo se copia por tipo.
/// </summary>
public sealed class GraphicsController : Controller
{
    // De dónde sale y a dónde va cada tipo de gráfico: la colección del servicio, cómo se
    // muestra, cómo se oculta y cómo se guarda. Lo demás —editar, mostrar en el aire, en la
    // vista previa, borrar— es igual para todos.
    private sealed record Kind(
        string Article,
        IList Items,
        Action<ScreenGraphic> Show,
        Action<ScreenGraphic> Hide,
        Action Save,
        Func<ScreenGraphic, Window> Editor);

    private readonly Dictionary<Type, Kind> _kinds;

    private GraphicsController(MainViewModel vm, Window owner) : base(vm, owner)
    {
        var g = vm.Graphics;
        var storage = vm.Storage;

        // Lo que necesita el editor EN VIVO —la vista previa y el programa para ver el
        // resultado dentro del diálogo— se arma una sola vez y se presta a los editores de
        // logo, título y banner.
        var ctx = new GraphicEditorContext(g, vm.Engine.Video.PreviewOutput, vm.Engine.Video.ProgramOutput);

        _kinds = new Dictionary<Type, Kind>
        {
            [typeof(LogoOverlay)] = new("el logo", g.Logos,
                x => g.ShowLogo((LogoOverlay)x), x => g.HideLogo((LogoOverlay)x), () => storage.SaveLogos(g.Logos),
                x => new LogoEditorDialog((LogoOverlay)x, ctx)),

            [typeof(CGText)] = new("el título", g.CGTexts,
                x => g.ShowCG((CGText)x), x => g.HideCG((CGText)x), () => storage.SaveCGTexts(g.CGTexts),
                x => new CGEditorDialog((CGText)x, ctx)),

            [typeof(BannerOverlay)] = new("el banner", g.Banners,
                x => g.ShowBanner((BannerOverlay)x), x => g.HideBanner((BannerOverlay)x), () => storage.SaveBanners(g.Banners),
                x => new BannerEditorDialog((BannerOverlay)x, ctx)),

            [typeof(TickerOverlay)] = new("la marquesina", g.Tickers,
                x => g.ShowTicker((TickerOverlay)x), x => g.HideTicker((TickerOverlay)x), () => storage.SaveTickers(g.Tickers),
                x => new TickerEditorDialog((TickerOverlay)x)),

            [typeof(TimerOverlay)] = new("el reloj", g.Timers,
                x => g.ShowTimer((TimerOverlay)x), x => g.HideTimer((TimerOverlay)x), () => storage.SaveTimers(g.Timers),
                x => new TimerEditorDialog((TimerOverlay)x)),

            // La plantilla es un gráfico más: se muestra y se oculta como todos.
            [typeof(TemplateGraphic)] = new("la plantilla", g.TemplateGraphics,
                x => g.ShowTemplate((TemplateGraphic)x), x => g.HideTemplate((TemplateGraphic)x),
                () => storage.SaveTemplateGraphics(g.TemplateGraphics),
                // Las plantillas tienen su editor propio (ver Edit).
                null),
        };
    }

    public static GraphicsController For(FrameworkElement view)
    {
        var (vm, owner) = ContextOf(view);
        return new GraphicsController(vm, owner);
    }

    internal static GraphicsController Create(MainViewModel vm, Window owner) => new(vm, owner);

    // -------- mostrar al aire / ocultar al aire --------

    /// <summary>
    /// Mostrar u ocultar un gráfico. Se persiste al cambiar.
    /// </summary>
    public void Toggle(ScreenGraphic graphic)
    {
        // The lookup uses the exact runtime type. A type missing from the table, a subclass
        // included, throws KeyNotFoundException.
        var kind = _kinds[graphic.GetType()];

        if (graphic.IsActive)
        {
            kind.Hide(graphic);
        }
        else
        {
            // Al aire manda: un graneado previo se limpia antes de sacarlo.
            Vm.Graphics.ClearPreview(graphic);
            kind.Show(graphic);
        }

        // Save runs on both branches so the stored state follows every change.
        kind.Save();
    }

    /// <summary>
    /// Muestra el gráfico en la vista previa, o la limpia si ya estaba mostrando ese mismo.
    /// Un gráfico que la vista previa no admite no se abre.
    /// </summary>
    public void TogglePreview(ScreenGraphic graphic)
    {
        if (!GraphicVisual.Supports(graphic)) return;

        var graphics = Vm.Graphics;
        var shown = graphics.PreviewGraphic;
        // A match needs both the Id and the runtime type. A graphic of another kind with the same
        // Id opens in the preview instead of clearing it.
        if (shown?.Id == graphic.Id && shown.GetType() == graphic.GetType())
        {
            graphics.ClearPreview();
        }
        else
        {
            graphics.ShowInPreview(graphic);
        }
    }

    /// <summary>
    /// «Pasar al aire»: si el gráfico no estaba al aire, se enciende. Si ya lo estaba, sólo
    /// se limpia su vista previa — el botón no apaga un gráfico al aire.
    /// </summary>
    public void TakeLive(ScreenGraphic graphic)
    {
        // Toggle already clears the preview when it shows, so both branches end with this
        // graphic's preview cleared.
        if (!graphic.IsActive) Toggle(graphic);
        else Vm.Graphics.ClearPreview(graphic);
    }

    // -------- editar / borrar --------

    public void Edit(ScreenGraphic graphic)
    {
        // Una plantilla no se edita en su sitio: se abre la galería y su editor.
        if (graphic is TemplateGraphic template)
        {
            TemplatesController.Create(Vm, Owner).OpenGallery(template);
            return;
        }

        var kind = _kinds[graphic.GetType()];
        var editor = kind.Editor(graphic);

        if (!ShowEditor(editor))
        {
            return;
        }

        // Save runs before the redraw and before any re-show, so what goes on air is already
        // persisted.
        kind.Save();

        // El gráfico avisa que cambió, para que lo que lo muestra se vuelva a dibujar.
        graphic.NotifyEdited();
        Vm.Logger.Info($"Gráfico editado: {graphic.KindName} «{graphic.Name}»");

        // Si estaba al aire, se vuelve a mostrar.
        if (graphic.IsActive) kind.Show(graphic);

        // Si no, y el editor traía marcado «Sacarlo ahora al aire», se enciende.
        else if (editor is IGraphicEditor { GoLive: true })
        {
            Toggle(graphic);
        }
    }

    /// <summary>
    /// Abre un editor con la ventana principal como dueño y, si es el de un gráfico, con su
    /// tamaño recordado.
    /// </summary>
    private bool ShowEditor(Window editor)
    {
        editor.Owner = Owner;

        var settings = Vm.Settings;
        // The size is remembered only for graphic editors. Other windows opened here keep their
        // own size.
        var remembersSize = editor is IGraphicEditor;
        if (editor is IGraphicEditor && settings.GraphicEditorWidth > 0 && settings.GraphicEditorHeight > 0)
        {
            editor.Width = settings.GraphicEditorWidth;
            editor.Height = settings.GraphicEditorHeight;
        }

        bool accepted = editor.ShowDialog() == true;

        // El tamaño se recuerda también cuando se cierra con Cancelar.
        if (remembersSize)
        {
            // While maximized or minimized, Width and Height are not the normal size.
            // RestoreBounds gives the size the window returns to. Only positive sizes that differ
            // from the stored ones are written, which avoids a settings save on every close.
            var current = editor.WindowState == WindowState.Normal
                ? new Size(editor.Width, editor.Height)
                : editor.RestoreBounds.Size;
            if (current.Width > 0 && current.Height > 0
                && (current.Width != settings.GraphicEditorWidth || current.Height != settings.GraphicEditorHeight))
            {
                settings.GraphicEditorWidth = Math.Round(current.Width);
                settings.GraphicEditorHeight = Math.Round(current.Height);
                Vm.Storage.SaveSettings(settings);
            }
        }

        return accepted;
    }

    public void Delete(ScreenGraphic graphic)
    {
        var kind = _kinds[graphic.GetType()];
        if (!Confirm($"¿Eliminar {kind.Article} «{graphic.Name}»?", "Eliminar gráfico"))
        {
            return;
        }

        // It is hidden and taken out of the preview while it is still in its collection, and only
        // then removed and saved.
        kind.Hide(graphic);
        Vm.Graphics.ClearPreview(graphic);
        kind.Items.Remove(graphic);
        kind.Save();
    }

    // -------- agregar --------

    // El tope de gráficos lo decide ProGate.
    internal bool CanAdd() => ProGate.For(Owner).MoreGraphics(Vm.Graphics.Count);

    public void AddLogo()
    {
        if (!CanAdd()) return;
        var file = PickImage("Imagen del logo (PNG con transparencia es lo ideal)");
        if (file == null) return;

        Add(new LogoOverlay
        {
            Name = Path.GetFileNameWithoutExtension(file),
            FilePath = file,
            Position = "TopRight",
            Width = 100,
            Opacity = 0.85
        }, openEditor: false);
    }

    public void AddBanner()
    {
        if (!CanAdd()) return;
        var file = PickImage("Imagen del banner");
        if (file == null) return;

        Add(new BannerOverlay
        {
            Name = Path.GetFileNameWithoutExtension(file),
            FilePath = file,
            Position = "Bottom",
            Height = 60,
            DurationSec = 15,
            AnimationMs = 500
        }, openEditor: false);
    }

    /// <summary>
    /// Un título es chico y se abre ya para escribir; con «Cancelar» el editor no guarda nada
    /// y el título no aparece.
    /// </summary>
    public void AddTitle() => Add(new CGText { Name = $"Título {Vm.Graphics.CGTexts.Count + 1}", Position = "LowerThird", FontSize = 36, DurationSec = 10, AnimationMs = 400 });

    public void AddTicker() => Add(new TickerOverlay { Name = $"Marquesina {Vm.Graphics.Tickers.Count + 1}", Position = "Bottom", FontSize = 26, ScrollSpeed = 80, IsLoop = true });

    public void AddClock() => Add(new TimerOverlay { Name = $"Reloj {Vm.Graphics.Timers.Count + 1}", Type = "Clock", Position = "TopLeft", OffsetX = 30, OffsetY = 30, FontSize = 28 });

    /// <summary>
    /// Agrega el gráfico apagado. Si se abre el editor y se cancela, no se agrega nada; si el
    /// editor pide sacarlo al aire, se enciende después de agregarlo.
    /// </summary>
    private void Add(ScreenGraphic graphic, bool openEditor = true)
    {
        if (!CanAdd()) return;
        var kind = _kinds[graphic.GetType()];

        // The Id comes from the local clock in 100-nanosecond ticks. It is set before the editor
        // opens, so the editor already sees it.
        graphic.Id = DateTime.Now.Ticks;

        // El gráfico todavía no está en la colección: si el editor pide sacarlo al aire, se
        // enciende una vez agregado.
        bool showNow = false;

        if (openEditor)
        {
            var editor = kind.Editor(graphic);

            if (!ShowEditor(editor))
            {
                return;
            }

            showNow = editor is IGraphicEditor { GoLive: true };
        }

        // The graphic joins its collection only after the editor was accepted, so a cancelled
        // editor leaves nothing behind.
        kind.Items.Add(graphic);
        kind.Save();
        Vm.Logger.Info($"Gráfico agregado (apagado): {graphic.KindName} «{graphic.Name}»");

        if (showNow)
        {
            // Toggle comes after Items.Add and Save because kind.Save writes the whole collection.
            // Showing first would persist a list that lacks the new graphic.
            Toggle(graphic);
        }
    }

    private string? PickImage(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Imágenes y animaciones|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif;*.apng;*.webm;*.mov"
                     + "|Animados con transparencia|*.gif;*.apng;*.webm;*.mov"
                     + "|Todos|*.*",
            Title = title
        };

        if (dialog.ShowDialog(Owner) != true)
        {
            return null;
        }

        // SafeImage decide si el archivo sirve; si no, avisa y no se usa.
        if (!SafeImage.Accept(Owner, dialog.FileName))
        {
            return null;
        }

        return dialog.FileName;
    }
}
