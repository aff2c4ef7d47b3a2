using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZenvaTec.Controls.VmixCompat;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Plantillas vmix: archivo .xaml propio, cargado como tal en el aire. Las clases de vMix que usan esos archivos
/// viven en Controls/VmixCompat.</summary>
public static class VmixTitle
{
    /// <summary>
    /// Keyed by full path ignoring case. An entry is reused only while both the write time and the
    /// length match.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Written, long Length, VmixTitleInfo Info)> Prepared =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>El título ya sanitizado; se guarda en caché mientras el archivo no cambie de fecha ni de tamaño.</summary>
    public static VmixTitleInfo Info(string path)
    {
        // Time and length are read once, before Prepare. A file changed during Prepare is
        // therefore prepared again on the next call.
        var file = new FileInfo(path);
        if (!file.Exists) throw new VmixXamlException("el archivo del título ya no está");
        lock (Prepared)
        {
            if (Prepared.TryGetValue(file.FullName, out var hit) && hit.Written == file.LastWriteTimeUtc && hit.Length == file.Length)
                return hit.Info;
        }
        // Prepare runs outside the lock, so other lookups are not held up. Two callers may both
        // prepare the same file, and the last store wins.
        var info = VmixXamlSanitizer.Prepare(file.FullName);
        lock (Prepared)
        {
            Prepared[file.FullName] = (file.LastWriteTimeUtc, file.Length, info);
        }
        return info;
    }

    public static System.Windows.FrameworkElement Load(VmixTitleInfo info)
    {
        var baseDir = Path.GetDirectoryName(info.Path) ?? ".";
        // BaseUri is the title's folder, so relative Source paths in the XAML resolve there. The
        // trailing backslash keeps that last folder from being dropped during URI resolution.
        var context = new ParserContext { BaseUri = new Uri(baseDir.TrimEnd('\\') + "\\", UriKind.Absolute) };
        object parsed;
        try { parsed = XamlReader.Parse(info.Xaml, context); }
        catch (XamlParseException ex) { throw new VmixXamlException($"WPF no lo puede leer (línea {ex.LineNumber}): {FirstLine(ex)}"); }
        catch (Exception ex) when (ex is not VmixXamlException) { throw new VmixXamlException("WPF no lo puede leer: " + FirstLine(ex)); }
        if (parsed is not System.Windows.FrameworkElement root)
            throw new VmixXamlException("no es un elemento visual");
        // La raíz de un título no recibe clics: solo se muestra.
        root.IsHitTestVisible = false;
        // A root with no size or a non-positive size gets 1920×1080, so Host places it directly
        // without a Viewbox.
        if (double.IsNaN(root.Width) || root.Width <= 0) root.Width = TemplateRenderer.Width;
        if (double.IsNaN(root.Height) || root.Height <= 0) root.Height = TemplateRenderer.Height;
        return root;
    }

    /// <summary>Canvas 1920×1080 con la raíz adentro; si la raíz tiene otra medida, un Viewbox la estira a 1920×1080.</summary>
    public static Canvas Host(System.Windows.FrameworkElement root)
    {
        var host = new Canvas { Width = TemplateRenderer.Width, Height = TemplateRenderer.Height, IsHitTestVisible = false };
        System.Windows.FrameworkElement placed = root;
        // Half-pixel tolerance. A 1280×720 root is scaled 1.5× by the Viewbox. Uniform stretch
        // letterboxes other aspect ratios.
        if (Math.Abs(root.Width - TemplateRenderer.Width) > 0.5 || Math.Abs(root.Height - TemplateRenderer.Height) > 0.5)
        {
            placed = new Viewbox { Width = TemplateRenderer.Width, Height = TemplateRenderer.Height, Stretch = Stretch.Uniform, Child = root };
        }
        Canvas.SetLeft(placed, 0);
        Canvas.SetTop(placed, 0);
        host.Children.Add(placed);
        return host;
    }

    /// <summary>Pone los valores en los controles con nombre del título. Solo toca los campos cuyo valor difiere del anterior
    /// (o del valor por defecto) y devuelve las claves que cambió.</summary>
    public static List<string> ApplyValues(System.Windows.FrameworkElement root, VmixTitleInfo info, IDictionary<string, string>? values, IDictionary<string, string>? previous = null)
    {
        var changed = new List<string>();
        if (values is null) return changed;
        foreach (var field in info.Fields)
        {
            if (!values.TryGetValue(field.Key, out var value)) continue;
            // Compared with the previous value, or with the field default when there is none. An
            // equal value leaves the control untouched and is not reported.
            var before = previous is not null && previous.TryGetValue(field.Key, out var old) ? old : field.Default;
            if (value == before) continue;
            // A named element of any other type, or no element at all, is skipped and not reported
            // as changed.
            switch (root.FindName(field.Key))
            {
                case TextBlockDesign design: design.Text = value; break;
                case TextBlock block: block.Text = value; break;
                case TextBox box: box.Text = value; break;
                // A blank value clears the image.
                case System.Windows.Controls.Image image: image.Source = string.IsNullOrWhiteSpace(value) ? null : TemplateRenderer.LoadImage(value); break;
                default: continue;
            }
            changed.Add(field.Key);
        }
        return changed;
    }

    public static Storyboard? Board(System.Windows.FrameworkElement root, string? key)
    {
        if (string.IsNullOrEmpty(key) || !root.Resources.Contains(key)) return null;
        return root.Resources[key] as Storyboard;
    }

    /// <summary>Deja el título como queda al terminar la animación de entrada.</summary>
    public static void ShowFinal(System.Windows.FrameworkElement root, VmixTitleInfo info)
    {
        var board = Board(root, info.InStoryboard);
        if (board is null) return;
        // The board must be started as controllable for the seek to work. Seeking 10 minutes in is
        // assumed to be past the end of the entrance animation. AlignedToLastTick applies the
        // final state right away.
        board.Begin(root, HandoffBehavior.SnapshotAndReplace, true);
        board.SeekAlignedToLastTick(root, TimeSpan.FromMinutes(10), TimeSeekOrigin.BeginTime);
    }

    /// <summary>Imagen fija del título con los valores dados; si no se puede leer, un aviso en su lugar.</summary>
    public static Canvas BuildStatic(TitleTemplate t, IDictionary<string, string>? values)
    {
        try
        {
            var info = Info(t.XamlPath);
            var root = Load(info);
            ApplyValues(root, info, values);
            ShowFinal(root, info);
            return Host(root);
        }
        catch (Exception ex)
        {
            var error = new Canvas { Width = TemplateRenderer.Width, Height = TemplateRenderer.Height, IsHitTestVisible = false };
            var message = new TextBlock
            {
                Text = "No se pudo leer este título de vMix:\n" + ex.Message,
                Foreground = Brushes.Gold,
                FontSize = 44,
                TextWrapping = TextWrapping.Wrap,
                Width = 1600,
            };
            // 160 + 1600 + 160 = 1920, so the message is centred horizontally.
            Canvas.SetLeft(message, 160);
            Canvas.SetTop(message, 440);
            error.Children.Add(message);
            return error;
        }
    }

    private static string FirstLine(Exception ex)
    {
        // Unwraps inner exceptions only while the current one is a XamlParseException. Because of
        // nl > 0, a message that starts with a line break is returned whole.
        var e = ex; while (e.InnerException is not null && e is XamlParseException) e = e.InnerException;
        var m = e.Message;
        var nl = m.IndexOfAny(['\r', '\n']);
        return nl > 0 ? m[..nl] : m;
    }
}
