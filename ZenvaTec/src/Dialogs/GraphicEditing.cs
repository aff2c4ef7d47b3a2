using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controls;
using ZenvaTec.Engine;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using Newtonsoft.Json;

namespace ZenvaTec.Dialogs;

/// <summary>
/// What the graphic editor window hands over: the graphics service, used
/// to show the edited graphic in Preview, plus the two real monitors to
/// take a snapshot from. Optional: a null context keeps the editor usable
/// on its own.
/// </summary>
public sealed record GraphicEditorContext(GraphicsService Graphics,
                                          IFrameSource Preview,
                                          IFrameSource Program);

/// <summary>
/// What every dialog that edits a single graphic has in common: it drives
/// the GraphicStage's rendering, tells the graphics service about each
/// edit, reads the input boxes, takes the snapshot and copies graphics.
/// </summary>
public sealed class GraphicEditing
{
    private readonly GraphicStage _stage;
    private readonly ScreenGraphic _work;
    private readonly GraphicEditorContext? _context;
    private FrameworkElement? _element;

    /// <summary>
    /// Where this graphic's box sits, as last drawn; empty while nothing
    /// is drawn.
    /// </summary>
    public Rect Box { get; private set; } = Rect.Empty;

    public GraphicEditing(Window window, GraphicStage stage,
                          ScreenGraphic work, GraphicEditorContext? context)
    {
        _stage = stage;
        _work = work;
        _context = context;

        // On screen from the first frame.
        window.Loaded += (_, _) =>
        {
            // With a null context both service calls are skipped and the editor still draws; the
            // same work instance is later passed to ClearPreview.
            context?.Graphics.ShowInPreview(work);
            Refresh();
            stage.Focus();
        };
        window.Closed += (_, _) => context?.Graphics.ClearPreview(work);
    }

    /// <summary>
    /// Redraws the graphic from the model and tells the service.
    /// </summary>
    public void Refresh()
    {
        // The previous element is handed back to Build; a null result means nothing is drawn, so
        // Box becomes empty instead of keeping a stale rectangle.
        _element = GraphicVisual.Build(_work, _element, out Rect box);
        Box = _element is null ? Rect.Empty : box;
        _stage.Show(_element, Box);
        _context?.Graphics.PreviewEdited(_work);
    }

    /// <summary>
    /// Grabs the stage's background from the Preview or Program monitor
    /// and returns a line describing which backdrop is in use.
    /// </summary>
    public string TakeSnapshot()
    {
        // Null monitors are passed on when there is no context; any backdrop name other than the
        // two known ones yields the no-backdrop line.
        _stage.TakeSnapshot(_context?.Preview, _context?.Program);
        return _stage.BackdropName switch
        {
            "previo" => "Fondo: foto de Preview.",
            "programa" => "Fondo: foto del programa (trae los gráficos que ya están al aire).",
            _ => "Sin fondo: Preview y Program en negro.",
        };
    }

    /// <summary>
    /// Applies what is typed in a box when the box loses the focus or
    /// Enter is pressed in it.
    /// </summary>
    public static void OnCommit(TextBox box, Action apply)
    {
        // Enter followed by leaving the box runs apply twice, so apply must give the same result
        // when repeated.
        box.LostFocus += (_, _) => apply();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                apply();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Reads an integer box, clamping what is typed into the given range;
    /// anything that is not a number gives the fallback.
    /// </summary>
    public static int Int(TextBox box, int min, int max, int fallback)
        => int.TryParse(box.Text.Trim(), out int v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>
    /// Reads a number box (a decimal comma is read as a point, parsed with
    /// InvariantCulture) clamped the same way.
    /// </summary>
    public static double Number(TextBox box, double min, double max, double fallback)
        => double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double v)
            ? Math.Clamp(v, min, max) : fallback;

    /// <summary>
    /// A deep copy of the graphic through a JSON round trip.
    /// </summary>
    public static T Copy<T>(T graphic) where T : ScreenGraphic
        => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(graphic))!;

    /// <summary>
    /// Copies every readable, writable, non-indexed property from one
    /// graphic to another, except its id and activity.
    /// </summary>
    public static void CopyInto<T>(T from, T to) where T : ScreenGraphic
    {
        // Properties come from T, not from the runtime type, so those declared only on a subclass
        // are left alone.
        foreach (PropertyInfo property in typeof(T).GetProperties())
        {
            // The target keeps its own Id and IsActive; indexers are skipped because reading them
            // needs index arguments.
            if (!property.CanWrite || !property.CanRead
                || property.Name is nameof(ScreenGraphic.Id)
                                 or nameof(ScreenGraphic.IsActive)
                || property.GetIndexParameters().Length > 0)
                continue;
            // Values are assigned, not cloned, so reference-typed properties end up shared by both
            // graphics.
            property.SetValue(to, property.GetValue(from));
        }
    }
}
