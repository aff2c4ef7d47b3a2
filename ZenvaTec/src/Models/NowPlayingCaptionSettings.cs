using System.Text.RegularExpressions;

namespace ZenvaTec.Models;

/// <summary>
/// Rótulo automático "Ahora suena" (Premium): un <see cref="CGText"/> con plantilla,
/// llenada del título/artista al cambiar de pista. Vive aparte porque no es un CG
/// guardado más: es uno solo, de sesión, que el motor reescribe para cada tema.
/// </summary>
public class NowPlayingCaptionSettings
{
    /// <summary>
    /// An empty or whitespace-only path means no backdrop; HasBackdrop below is the check the rest
    /// of the code reads.
    /// </summary>
    public string BackdropPath { get; set; } = string.Empty;
    public double BackdropWidthPercent { get; set; } = 50;
    // Dónde va la imagen respecto al texto, en píxeles.
    public int BackdropOffsetX { get; set; }
    public int BackdropOffsetY { get; set; }
    public bool HasBackdrop => !string.IsNullOrWhiteSpace(BackdropPath);

    /// <summary>
    /// True: el rótulo se nombra "Estás viendo"; false: "Ahora Suena".
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsWatching { get; set; }

    /// <summary>
    /// Render recognises {titulo}/{título}, {artista}, {album}/{álbum}, {año}/{anio} and
    /// {genero}/{género}, in any letter case; any other braces stay as literal text.
    /// </summary>
    public const string DefaultTemplate = "AHORA SUENA:\n{titulo} - {artista}";
    public const string WatchingTemplate = "ESTÁS VIENDO:\n{titulo}";

    /// <summary>
    /// Los valores de partida del modo "Estás viendo": su plantilla y 10 s de espera.
    /// </summary>
    public static NowPlayingCaptionSettings WatchingDefaults() => new()
    {
        Template = WatchingTemplate,
        DelaySec = 10,
    };

    /// <summary>Cuánto espera antes de mostrarse tras el cambio de pista (0 = al instante).
    /// Una sacudida que se corrige en fracciones de segundo no merece verse.</summary>
    public double DelaySec { get; set; }

    /// <summary>Margen izquierdo en píxeles compuestos.</summary>
    public int MarginLeft { get; set; }

    // Los mismos campos de estilo que un CG.
    public string Position { get; set; } = "LowerThird";
    public int MarginBottom { get; set; } = 60;
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 36;
    public bool Bold { get; set; } = true;
    public string FontColor { get; set; } = "#FFFFFF";
    public string BackgroundColor { get; set; } = "#CC0F4C81";
    public string Template { get; set; } = DefaultTemplate;
    /// <summary>
    /// Copied as-is into CGText.DurationSec by ToCGText.
    /// </summary>
    public double DurationSec { get; set; } = 8;

    /// <summary>
    /// A control character stands in for a token with no data, so the separator passes can find
    /// what to remove; it is stripped at the end, so it never reaches the screen.
    /// </summary>
    private const string Missing = "\u0001"; // ausente hasta el final

    /// <summary>Los separadores coloquiales ("Artista - Título", "A | B", "A/B") que
    /// quedan huérfanos cuando falta uno de los dos lados.</summary>
    private const string Seps = @"[ \t]*[\-–—|·•/,:]+[ \t]*";

    /// <summary>Redacta (sin rebanada de pintura) a partir de la plantilla. Un token cuyo
    /// dato falta se deja fuera, con su separador: "{artista} - {titulo}" se queda en
    /// {titulo}, y "AHORA SUENA:\n{artista}" acaba en "AHORA SUENA:" sin buscar nada
    /// invisible en el letrero.</summary>
    public string Render(string? title, string? artist, string? album,
                         string? year = null, string? genre = null)
    {
        // A blank template falls back to the default. CRLF is folded to LF so the final split on
        // '\n' leaves no stray '\r' at the end of a line.
        string line = string.IsNullOrWhiteSpace(Template) ? DefaultTemplate : Template;
        line = line.Replace("\r\n", "\n");

        // Primero los tokens: los que tienen dato se quedan, el resto deja su marca.
        line = Regex.Replace(line, @"\{(titulo|título|artista|album|álbum|año|anio|genero|género)\}",
            m => m.Groups[1].Value.ToLowerInvariant() switch
            {
                "titulo" or "título" => Or(title),
                "artista" => Or(artist),
                "año" or "anio" => Or(year),
                "genero" or "género" => Or(genre),
                _ => Or(album)
            }, RegexOptions.IgnoreCase);

        // "Artista - Título", "A | B", "A/B"… producen "· ·"; el separador va detrás
        // o delante según qué token faltaba. La pareja se tacha entera. (Con ":" hay
        // que morder el espacio de la izquierda, o quedaría "AHORA SUENA :".)
        line = Regex.Replace(line, Seps + Missing, "");
        // The separator before a mark is removed first, then the one after it. With "{artista} -
        // {titulo}" and no artist, the line is "<mark> - Song", so only this pass matches, leaving
        // "Song".
        line = Regex.Replace(line, Missing + Seps, "");
        // A mark wrapped in brackets, guillemets or quotes is removed along with them, so
        // "({año})" with no year leaves no empty "()".
        line = Regex.Replace(line, @"[(\[«""'][ \t]*" + Missing + @"[ \t]*[)\]»""']", ""); // (x)
        // Any mark still here sat next to plain text with no separator around it; only the mark
        // itself is dropped.
        line = line.Replace(Missing, "");
        return string.Join("\n",
            line.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0));
    }

    /// <summary>
    /// Whitespace-only values count as missing. Present values are trimmed, so padding in the tags
    /// never shows.
    /// </summary>
    private static string Or(string? value)
        => string.IsNullOrWhiteSpace(value) ? Missing : value.Trim();

    /// <summary>El rótulo como objeto de pintura.</summary>
    public CGText ToCGText(string content) => new()
    {
        // Marcador de "no me guardes": no es un CG guardado.
        Id = -99,
        Name = IsWatching ? "Estás viendo (Automático)" : "Ahora Suena (Automático)",
        Content = content,
        Position = Position,
        MarginLeft = MarginLeft,
        MarginBottom = MarginBottom,
        FontSize = FontSize,
        FontFamily = FontFamily,
        FontWeight = Bold ? "Bold" : "Normal",
        FontColor = FontColor,
        BackgroundColor = BackgroundColor,
        DurationSec = DurationSec,
        AnimationMs = 400
    };

    /// <summary>Copia independiente, para que el editor pueda descartar los cambios
    /// sin haber tocado los valores vivos.</summary>
    public NowPlayingCaptionSettings Clone() => (NowPlayingCaptionSettings)MemberwiseClone();
}
