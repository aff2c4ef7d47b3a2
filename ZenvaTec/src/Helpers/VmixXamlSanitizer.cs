using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ZenvaTec.Helpers;

/// <summary>
/// Deja un título .xaml de vMix listo para XamlReader: quita lo que solo sirve al diseñador y al
/// código de vMix, lleva sus clases (TextBlockDesign, DoubleReverseConverter) a las de
/// Controls/VmixCompat y anota lo que hace falta para mostrarlo: campos, animaciones de entrada,
/// salida y bucle, archivos que faltan y letras que pide.
/// </summary>
public static class VmixXamlSanitizer
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

    /// <summary>The classes of vMix's own assembly that ZenvaTec has a stand-in for.</summary>
    private static readonly HashSet<string> CompatClasses = new(StringComparer.Ordinal) { "TextBlockDesign", "DoubleReverseConverter" };

    private static readonly string CompatNamespace =
        $"clr-namespace:ZenvaTec.Controls.VmixCompat;assembly={typeof(VmixXamlSanitizer).Assembly.GetName().Name}";

    /// <summary>Attributes that name a file the title shows.</summary>
    private static readonly HashSet<string> FileAttributes = new(StringComparer.Ordinal) { "Source", "ImageSource", "UriSource" };

    /// <summary>Reads and rewrites the title; throws VmixXamlException when it can't be used.</summary>
    public static VmixTitleInfo Prepare(string path)
    {
        XDocument doc;
        try
        {
            // Whitespace is kept, so inline text reads back exactly as written.
            doc = XDocument.Load(path, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        }
        catch (XmlException ex)
        {
            throw new VmixXamlException($"no es un XAML válido (línea {ex.LineNumber}): {ex.Message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new VmixXamlException($"no se pudo leer el archivo ({ex.Message})");
        }
        var root = doc.Root ?? throw new VmixXamlException("el archivo está vacío");

        DropDesignerParts(root);
        MapVmixClasses(root);

        string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        var missing = DropMissingFiles(root, folder);

        var info = new VmixTitleInfo { Path = path, Xaml = root.ToString(SaveOptions.DisableFormatting) };
        info.MissingFiles.AddRange(missing);
        info.Fonts.AddRange(root.DescendantsAndSelf().Attributes("FontFamily").Select(a => a.Value.Trim())
            .Where(f => f.Length > 0 && !IsMarkup(f)).Distinct(StringComparer.OrdinalIgnoreCase));
        FindStoryboards(root, info);
        VmixTitleFields.Collect(root, info);
        return info;
    }

    /// <summary>
    /// x:Class needs compiled code-behind, which a loose title has not; the designer's namespaces
    /// (listed in mc:Ignorable) carry nothing that is shown.
    /// </summary>
    private static void DropDesignerParts(XElement root)
    {
        var ignorable = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in root.DescendantsAndSelf())
        {
            if (el.Attribute(Mc + "Ignorable") is { } list)
                foreach (var prefix in list.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (el.GetNamespaceOfPrefix(prefix) is { } ns) ignorable.Add(ns.NamespaceName);
        }
        foreach (var el in root.DescendantsAndSelf().Where(e => ignorable.Contains(e.Name.NamespaceName)).ToList())
            el.Remove();
        foreach (var el in root.DescendantsAndSelf())
        {
            el.Attributes().Where(a => a.Name == X + "Class" || a.Name == X + "Subclass" || a.Name == X + "ClassModifier"
                                       || a.Name.Namespace == Mc
                                       || ignorable.Contains(a.Name.NamespaceName)
                                       || a.IsNamespaceDeclaration && (ignorable.Contains(a.Value) || a.Value == Mc.NamespaceName))
                .Remove();
        }
    }

    /// <summary>
    /// Every clr-namespace outside ZenvaTec and .NET itself (System…, Microsoft…) is taken as
    /// vMix's: its prefix is pointed at
    /// Controls/VmixCompat, so type names in values ({x:Type v:TextBlockDesign}, TargetType…)
    /// follow. An element of a class ZenvaTec lacks makes the title unusable.
    /// </summary>
    private static void MapVmixClasses(XElement root)
    {
        var foreign = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in root.DescendantsAndSelf())
            foreach (var decl in el.Attributes().Where(a => a.IsNamespaceDeclaration).ToList())
            {
                if (!decl.Value.StartsWith("clr-namespace:", StringComparison.Ordinal)
                    || decl.Value.Contains("ZenvaTec", StringComparison.Ordinal)
                    || decl.Value.StartsWith("clr-namespace:System", StringComparison.Ordinal)
                    || decl.Value.StartsWith("clr-namespace:Microsoft", StringComparison.Ordinal)) continue;
                foreign.Add(decl.Value);
                decl.Value = CompatNamespace;
            }
        if (foreign.Count == 0) return;
        XNamespace compat = CompatNamespace;
        foreach (var el in root.DescendantsAndSelf())
        {
            if (foreign.Contains(el.Name.NamespaceName))
            {
                // "TextBlockDesign.Fill" property elements belong to the class before the dot.
                string type = el.Name.LocalName.Split('.')[0];
                if (!CompatClasses.Contains(type))
                    throw new VmixXamlException($"usa «{type}» de vMix, que ZenvaTec no tiene (línea {Line(el)})");
                el.Name = compat + el.Name.LocalName;
            }
            // Attached properties of vMix's own classes have no stand-in and are left out.
            el.Attributes().Where(a => !a.IsNamespaceDeclaration && foreign.Contains(a.Name.NamespaceName)).Remove();
        }
    }

    /// <summary>
    /// A picture that is not there would stop WPF from loading the whole title, so its attribute
    /// is removed and the title shows without it. Returns the files as written in the title.
    /// </summary>
    private static List<string> DropMissingFiles(XElement root, string folder)
    {
        var missing = new List<string>();
        foreach (var attr in root.DescendantsAndSelf().Attributes().Where(a => FileAttributes.Contains(a.Name.LocalName)).ToList())
        {
            string value = attr.Value.Trim();
            if (value.Length == 0 || IsMarkup(value)) continue;
            // pack:, http: and other schemes are not files on this disk.
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !uri.IsFile) continue;
            string file = uri is { IsFile: true } ? uri.LocalPath : Path.Combine(folder, value);
            if (File.Exists(file)) continue;
            if (!missing.Contains(value, StringComparer.OrdinalIgnoreCase)) missing.Add(value);
            attr.Remove();
        }
        return missing;
    }

    /// <summary>
    /// The storyboards in the root's resources: the entrance is "TransitionIn" (or else a key
    /// ending in "In"), the exit "TransitionOut" (or a key ending in "Out"), and every other
    /// storyboard that repeats forever is a loop that runs while the title is on air.
    /// </summary>
    private static void FindStoryboards(XElement root, VmixTitleInfo info)
    {
        var resources = root.Elements().Where(e => e.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal));
        var boards = resources.Elements().SelectMany(e => e.Name.LocalName == "ResourceDictionary" ? e.Elements() : [e])
            .Where(e => e.Name.LocalName == "Storyboard" && e.Attribute(X + "Key") != null)
            .Select(e => (Key: e.Attribute(X + "Key")!.Value, Board: e)).ToList();
        info.InStoryboard = Pick(boards.Select(b => b.Key), "TransitionIn", "In");
        info.OutStoryboard = Pick(boards.Select(b => b.Key), "TransitionOut", "Out");
        info.LoopStoryboards.AddRange(boards
            .Where(b => b.Key != info.InStoryboard && b.Key != info.OutStoryboard
                        && string.Equals((string?)b.Board.Attribute("RepeatBehavior"), "Forever", StringComparison.OrdinalIgnoreCase))
            .Select(b => b.Key));
    }

    private static string? Pick(IEnumerable<string> keys, string name, string ending)
        => keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
           ?? keys.FirstOrDefault(k => k.EndsWith(ending, StringComparison.Ordinal));

    /// <summary>"{Binding …}" and other markup extensions, but not "{}" escaped text.</summary>
    private static bool IsMarkup(string v) => v.TrimStart().StartsWith('{') && !v.TrimStart().StartsWith("{}", StringComparison.Ordinal);

    private static int Line(XElement el) => ((IXmlLineInfo)el).LineNumber;
}
