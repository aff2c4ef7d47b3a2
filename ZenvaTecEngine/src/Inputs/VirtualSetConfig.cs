using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Un set virtual: capas 2D con posición/zoom/recorte/giro, tomas de cámara guardadas
/// y plantillas UV opcionales. Se carga desde el config.xml de su carpeta.
/// </summary>
public sealed class VirtualSetConfig
{
    public string Folder { get; }
    public string Name { get; }
    public IReadOnlyList<SetLayer> Layers { get; }
    public IReadOnlyList<SetShot> Shots { get; }
    public string PathOf(string file) => Path.Combine(Folder, file);
    public string? Thumbnail => File.Exists(PathOf("thumbnail.jpg")) ? PathOf("thumbnail.jpg") : null;

    /// <summary>
    /// Names that mark fixed scenery. The ^-anchored alternatives match only at the start of the
    /// name; the others match anywhere.
    /// </summary>
    private static readonly Regex FixedName = new(
        @"background|backdrop|border|overlay|foreground|midground|skyline|mesa|desk|table|" +
        @"stage|frame|khung|^bg|^set|detudoparatv|^\(?\d+\.\s*(midground|desk)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Names that suggest an editable box. A name can match both lists, such as "Desk screen", and
    /// DefaultBoxes treats that case differently in each branch.
    /// </summary>
    private static readonly Regex BoxName = new(
        @"^box|talent|screen|layer|cam|tivi|^tv|monitor|ticker|texto|spare|mutfuncao|" +
        @"fundo|reflexo|left|right|front|back|top|bottom|imgage|image",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private VirtualSetConfig(string folder, List<SetLayer> layers, List<SetShot> shots)
    {
        Folder = folder;
        // Trailing separators are trimmed first, so "sets/News/" gives "News" rather than an empty
        // name.
        Name = Path.GetFileName(folder.TrimEnd('\\', '/'));
        Layers = layers;
        Shots = shots;
    }

    public static VirtualSetConfig Load(string folder)
    {
        var path = Path.Combine(folder, "config.xml");
        if (!File.Exists(path)) throw new FileNotFoundException("La carpeta no tiene config.xml", path);

        XElement root;
        List<SetLayer> layers;
        List<SetShot> shots;
        try
        {
            // XmlException is wrapped so that every malformed config reaches the caller as a
            // FormatException. Only a missing file is reported differently.
            root = XDocument.Load(path).Root ?? throw new FormatException("config.xml vacío");
        }
        catch (XmlException ex)
        {
            throw new FormatException("config.xml no es XML válido: " + ex.Message, ex);
        }

        if (!root.Name.LocalName.Equals("virtualSet", StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"config.xml no es de un set virtual (empieza con <{root.Name.LocalName}>)");

        // Los hijos <input>/<zoom> se buscan por LocalName y sin distinguir mayúsculas,
        // así da igual el namespace con que vengan.
        layers = new List<SetLayer>();
        foreach (var e in root.Elements().Where(e => e.Name.LocalName.Equals("input", StringComparison.OrdinalIgnoreCase)))
        {
            var (baseZoom, aspect) = Zoom(e);
            var (crX0, crY0, crX1, crY1) = Crop(Attr(e, "cropping"));
            var name = (Attr(e, "name") ?? "").Trim();
            // Unnamed layers are numbered by position. Clashing names, compared without case, then
            // get a suffix: three layers called "Desk" become "Desk", "Desk (2)" and "Desk (3)".
            // Each name returned by DefaultBoxes therefore identifies one layer.
            if (name.Length == 0) name = $"Capa {layers.Count + 1}";
            var unique = name; int n = 2;
            while (layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                name = $"{unique} ({n++})";
            layers.Add(new SetLayer(
                name,
                e.Value.Trim(),
                Num(e, "x"), Num(e, "y"),
                baseZoom, aspect,
                Num(e, "rotateX"), Num(e, "rotateY"), Num(e, "rotateZ"),
                crX0, crY0, crX1, crY1,
                string.Equals(Attr(e, "dynamic"), "true", StringComparison.OrdinalIgnoreCase),
                string.IsNullOrWhiteSpace(Attr(e, "uvmap")) ? null : Attr(e, "uvmap")!.Trim()));
        }
        // A set needs at least one layer, but shots may be absent. This also keeps Layers
        // non-empty for DefaultBoxes.
        if (layers.Count == 0) throw new FormatException("config.xml no tiene capas (<input>)");

        shots = new List<SetShot>();
        foreach (var e in root.Elements().Where(e => e.Name.LocalName.Equals("zoom", StringComparison.OrdinalIgnoreCase)))
        {
            var (bz, ba) = Zoom(e);
            // A zoom of zero or less falls back to 1. Unlike layer names, shot names are not
            // deduplicated.
            shots.Add(new SetShot(
                Attr(e, "name") ?? $"Toma {shots.Count + 1}",
                Num(e, "x"), Num(e, "y"),
                bz > 0 ? bz : 1, ba > 0 ? ba : 1,
                Num(e, "rotateX"), Num(e, "rotateY"), Num(e, "rotateZ")));
        }

        return new VirtualSetConfig(folder, layers, shots);
    }

    private static string? Attr(XElement e, string name) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>NaN/Infinity también parsean como double. Todo lo que entra del XML pasa
    /// por aquí: o es un número finito o es el fallback.</summary>
    private static double Num(XElement e, string name, double fallback = 0) =>
        double.TryParse(Attr(e, name), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)
        && double.IsFinite(v) ? v : fallback;

    private static (double x, double y) Zoom(XElement e)
    {
        // zoomX/zoomY mandan si están; si no, `zoom` vale para los dos ejes.
        var z = Num(e, "zoom", 1);
        return (Num(e, "zoomX", z), Num(e, "zoomY", z));
    }

    private static (double, double, double, double) Crop(string? text)
    {
        // Orden: cropLeft, cropTop, cropRight, cropBottom (0..1, desde la esquina
        // superior izquierda).
        var p = (text ?? "").Split(',');
        // Anything other than exactly four comma-separated values means no crop. Values are not
        // bounded to 0..1 here; ToLayout clamps them.
        if (p.Length != 4) return (0, 0, 1, 1);
        var v = p.Select(x => double.TryParse(x.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
        // Sin NaN y con left<right / top<bottom; si no, el recorte completo.
        if (v.Any(double.IsNaN) || v[2] <= v[0] || v[3] <= v[1]) return (0, 0, 1, 1);
        return (v[0], v[1], v[2], v[3]);
    }

    /// <summary>
    /// Nombres de las capas que por defecto son cuadros editables: las que tienen
    /// plantilla UV o están vacías; además, si todas son dinámicas decide el nombre,
    /// y si no, las dinámicas que no son fondo.
    /// </summary>
    public IReadOnlyList<string> DefaultBoxes()
    {
        // All() is true on an empty list, but Load never builds a config without layers.
        var allDynamic = Layers.All(l => l.Dynamic);
        return Layers
            .Where(l => l.UvMap != null ||
                        l.IsEmpty ||                                        // cuadro de reserva: nace animado
                        (allDynamic
                            ? BoxName.IsMatch(l.Name) && !FixedName.IsMatch(l.Name)
                            : l.Dynamic && !IsBackdrop(l)))
            .Select(l => l.Name)
            .ToList();

        // A name matching both lists is not a backdrop, so a dynamic "Desk screen" is a box. In
        // the all-dynamic branch the same name is rejected because it matches FixedName.
        bool IsBackdrop(SetLayer l) => FixedName.IsMatch(l.Name) && !BoxName.IsMatch(l.Name);
    }

    // ---------------- aproximaciones conocidas ----------------

    /// <summary>
    /// Límites del motor frente al set: las capas giradas en perspectiva se dibujan de
    /// frente y las tomas con giro de cámara solo se acercan y se corren.
    /// </summary>
    public IReadOnlyList<string> Approximations()
    {
        var notes = new List<string>();

        foreach (var l in Layers.Where(l => l.HasPerspective))
            notes.Add($"«{l.Name}» está girada en perspectiva: se dibuja de frente");

        // All rotated shots share a single note.
        var rotated = Shots.Where(s => s.HasRotation).Select(s => s.Name).ToList();
        if (rotated.Count > 0)
            notes.Add("Tomas con giro de cámara (" + string.Join(", ", rotated) +
                      "): se acercan y se corren, sin girar");

        return notes;
    }

    /// <summary>
    /// Missing layer files and UV maps are listed together. Layers without a UV map contribute an
    /// empty name that is filtered out, and a file shared by several layers appears once, compared
    /// without case.
    /// </summary>
    public IReadOnlyList<string> MissingFiles() =>
        Layers.SelectMany(l => new[] { l.File, l.UvMap ?? "" })
              .Where(f => f.Length > 0 && !File.Exists(PathOf(f)))
              .Distinct(StringComparer.OrdinalIgnoreCase)
              .ToList();
}
