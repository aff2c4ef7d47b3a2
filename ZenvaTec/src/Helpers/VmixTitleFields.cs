using System.Xml.Linq;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Variables de un título exportado a mano: los TextBlockDesign/TextBlock/TextBox (+ Source de los Image) con nombre,
/// para armar el formulario en lugar de editar XML. El orden es el del archivo.</summary>
public static class VmixTitleFields
{
    private static readonly HashSet<string> TextTypes = new(StringComparer.Ordinal) { "TextBlockDesign", "TextBlock", "TextBox" };

    /// <summary>Recibe el XML ya sanitizado. Los campos se agregan en el sitio a Info.Fields.</summary>
    public static void Collect(XElement root, VmixTitleInfo info)
    {
        // Names compare ordinally; the first element with a given name wins.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in root.Descendants())
        {
            var local = el.Name.LocalName;
            bool text = TextTypes.Contains(local), image = local == "Image";
            if (!text && !image) continue;
            // x:Name is preferred; a plain Name attribute is the fallback.
            var name = (string?)el.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")) ?? (string?)el.Attribute("Name");
            // The name is recorded before the resources/template check, so a name first seen
            // inside a template also hides a later element with that name.
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) continue;
            // ApplyValues finds controls with FindName on the root, which does not reach inside
            // resources or templates.
            if (el.Ancestors().Any(a => a.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal)
                                       || a.Name.LocalName.EndsWith("Template", StringComparison.Ordinal))) continue;
            if (text)
            {
                var value = (string?)el.Attribute("Text");
                if (value is not null && IsMarkup(value)) continue; // llave de asignación, no un valor
                // Without a Text attribute, the default comes from the inline content; as in XAML,
                // the spaces around a LineBreak go.
                value ??= System.Text.RegularExpressions.Regex.Replace(Inlines(el), " *\n *", "\n").Trim(' ');
                // Both "Wrap" and "WrapWithOverflow" count as wrapping.
                var wraps = TextTypes.Contains(local) && ((string?)el.Attribute("TextWrapping"))?.StartsWith("Wrap", StringComparison.Ordinal) == true;
                info.Fields.Add(new TemplateField { Key = name, Label = name, Default = value, Kind = "Text",
                    Multiline = wraps || value.Contains('\n') || local == "TextBox" && (string?)el.Attribute("AcceptsReturn") == "True" });
            }
            else
            {
                var src = (string?)el.Attribute("Source");
                if (src is not null && IsMarkup(src)) continue;
                // An Image without Source gets an empty default.
                info.Fields.Add(new TemplateField { Key = name, Label = name, Default = src ?? "", Kind = "Image" });
            }
        }
    }

    /// <summary>Las llaves que abren una MarkupExtension ({Binding}…), no los valores escapados con {}.
    /// Un valor así no sirve como campo editable.</summary>
    private static bool IsMarkup(string v) => v.TrimStart().StartsWith('{') && !v.TrimStart().StartsWith("{}", StringComparison.Ordinal);

    /// <summary>Con negritas/colores internos el .Text no basta: se junta el texto de los Run, Span, Bold, Italic y Underline, con LineBreak como salto de línea.</summary>
    private static string Inlines(XElement el)
    {
        var s = new System.Text.StringBuilder();
        foreach (var n in el.Nodes())
        {
            switch (n)
            {
                // Whitespace runs in text nodes collapse to one space, so "Hola <Bold>mundo</Bold>" yields "Hola mundo".
                case XText t: s.Append(System.Text.RegularExpressions.Regex.Replace(t.Value, @"\s+", " ")); break;
                case XElement c:
                    if (c.Name.LocalName == "LineBreak") { s.Append('\n'); break; }
                    // A Run's Text attribute takes priority over its content.
                    if (c.Name.LocalName == "Run") { s.Append((string?)c.Attribute("Text") ?? c.Value); break; }
                    // Any other inline element adds nothing.
                    if (c.Name.LocalName is "Span" or "Bold" or "Italic" or "Underline") s.Append(Inlines(c));
                    break;
            }
        }
        return s.ToString();
    }
}
