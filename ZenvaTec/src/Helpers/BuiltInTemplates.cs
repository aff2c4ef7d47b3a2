using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>
/// Las plantillas que trae el programa: zócalos, logo, reloj, franja de noticias, pie de foto y
/// ganador. Se dibujan con sus elementos y los colores del tema de marca (@primario, @acento…),
/// así cambian con la marca. Cada llamada da copias nuevas; la primera es la muestra del tema.
/// </summary>
public static class BuiltInTemplates
{
    public static List<TitleTemplate> Create() =>
    [
        Template("zocalo-nombre", "Nombre y cargo", "Zócalos",
            [Field("nombre", "Nombre", "Nombre Apellido"), Field("cargo", "Cargo", "Cargo o descripción")],
            [
                new() { Kind = "Rect", Name = "Franja", X = 96, Y = 830, W = 1100, H = 110, Z = 0, Fill = "@primario" },
                new() { Kind = "Rect", Name = "Filete", X = 96, Y = 940, W = 1100, H = 8, Z = 1, Fill = "@acento" },
                new() { Kind = "Rect", Name = "Cargo fondo", X = 96, Y = 948, W = 800, H = 62, Z = 0, Fill = "@secundario" },
                new() { Kind = "Image", Name = "Logo", X = 1210, Y = 830, W = 180, H = 110, Z = 2, ImagePath = "@logo" },
                new() { Kind = "Text", Name = "Nombre", X = 130, Y = 838, W = 1040, H = 94, Z = 2, Text = "{nombre}", FontSize = 60, Bold = true },
                new() { Kind = "Text", Name = "Cargo", X = 130, Y = 952, W = 740, H = 54, Z = 2, Text = "{cargo}", FontSize = 36 },
            ]),
        Template("zocalo-titular", "Titular", "Zócalos",
            [Field("titulo", "Título", "Título de ejemplo")],
            [
                new() { Kind = "Rect", Name = "Franja", X = 96, Y = 860, W = 1100, H = 120, Z = 0, Fill = "@primario" },
                new() { Kind = "Text", Name = "Título", X = 136, Y = 870, W = 1020, H = 100, Z = 1, Text = "{titulo}", FontSize = 60, Bold = true },
            ]),
        Template("bug-logo", "Logo en la esquina", "Bugs", [],
            [
                new() { Kind = "Image", Name = "Logo", X = 1624, Y = 54, W = 200, H = 120, Z = 0, Opacity = 0.85, ImagePath = "@logo" },
            ]),
        Template("bug-reloj", "Reloj", "Bugs", [],
            [
                new() { Kind = "Rect", Name = "Fondo", X = 1644, Y = 964, W = 180, H = 62, Z = 0, Fill = "@secundario", CornerRadius = 8 },
                new() { Kind = "Text", Name = "Hora", X = 1644, Y = 964, W = 180, H = 62, Z = 1, Text = "{hora_corta}", FontSize = 40, Bold = true, Align = "Center" },
            ]),
        Template("crawl-noticias", "Franja de noticias", "Crawl",
            [Field("etiqueta", "Etiqueta", "ÚLTIMO MOMENTO"), Field("texto", "Texto", "Escribe aquí la noticia")],
            [
                new() { Kind = "Rect", Name = "Franja", X = 0, Y = 990, W = 1920, H = 70, Z = 0, Fill = "@secundario" },
                new() { Kind = "Rect", Name = "Etiqueta fondo", X = 0, Y = 990, W = 380, H = 70, Z = 1, Fill = "@primario" },
                new() { Kind = "Text", Name = "Etiqueta", X = 20, Y = 990, W = 340, H = 70, Z = 2, Text = "{etiqueta}", FontSize = 34, Bold = true, UpperCase = true, Align = "Center" },
                new() { Kind = "Text", Name = "Texto", X = 410, Y = 990, W = 1480, H = 70, Z = 2, Text = "{texto}", FontSize = 34 },
            ]),
        Template("pie-foto", "Pie de foto", "PieFoto",
            [Field("texto", "Texto", "Descripción de la imagen")],
            [
                new() { Kind = "Rect", Name = "Fondo", X = 96, Y = 950, W = 900, H = 64, Z = 0, Fill = "#99000000" },
                new() { Kind = "Text", Name = "Texto", X = 120, Y = 950, W = 860, H = 64, Z = 1, Text = "{texto}", FontSize = 32, Italic = true },
            ]),
        Template("ganador", "Ganador", "Ganador",
            [Field("nombre", "Nombre", "Nombre del ganador"), Field("premio", "Premio", "Premio"), Field("foto", "Foto", "", "Image")],
            [
                new() { Kind = "Rect", Name = "Fondo", X = 460, Y = 240, W = 1000, H = 600, Z = 0, Fill = "@primario", Fill2 = "@secundario", GradientAngle = 90, CornerRadius = 16 },
                new() { Kind = "Image", Name = "Foto", X = 760, Y = 280, W = 400, H = 300, Z = 1, ImageField = "foto" },
                new() { Kind = "Text", Name = "Título", X = 500, Y = 590, W = 920, H = 70, Z = 1, Text = "¡GANADOR!", FontSize = 56, Bold = true, Color = "@acento", Align = "Center" },
                new() { Kind = "Text", Name = "Nombre", X = 500, Y = 665, W = 920, H = 80, Z = 1, Text = "{nombre}", FontSize = 54, Bold = true, Align = "Center" },
                new() { Kind = "Text", Name = "Premio", X = 500, Y = 750, W = 920, H = 60, Z = 1, Text = "{premio}", FontSize = 38, Align = "Center" },
            ]),
    ];

    private static TitleTemplate Template(string id, string name, string category, List<TemplateField> fields, List<TemplateElement> elements)
    {
        // A blank font means the brand theme's font.
        foreach (var e in elements.Where(e => e.Kind == "Text")) e.FontFamily = "";
        return new TitleTemplate
        {
            BuiltIn = true,
            Id = id,
            Name = name,
            Category = category,
            Fields = fields,
            Elements = elements,
        };
    }

    private static TemplateField Field(string key, string label, string value, string kind = "Text")
        => new() { Key = key, Label = label, Default = value, Kind = kind };
}
