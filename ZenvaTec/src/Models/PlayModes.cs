namespace ZenvaTec.Models;

/// <summary>
/// Los modos de reproducción como se nombran en la calle y se guardan en el
/// perfil. Una sola fuente de verdad: la barra de abajo (cambiarlos con la
/// rueda del mouse) y la matriz de controles pintan e interpretan con estas
/// mismas etiquetas, y antes los nombres vivían repetidos en cada sitio.
/// La posición es la del menú (Auto, Repeat, Repeat 1, Shuffle, Manual).
/// </summary>
public static class PlayModes
{
    /// <summary>
    /// Kept in menu order. Reordering this array changes the order the operator sees when stepping
    /// through the modes.
    /// </summary>
    public static readonly PlayMode[] All =
    {
        PlayMode.Auto, PlayMode.RepeatAll, PlayMode.RepeatOne, PlayMode.Shuffle, PlayMode.Manual
    };

    /// <summary>
    /// Labels differ from the enum names ("Repeat All" vs RepeatAll). Parse reads names through
    /// Enum.TryParse, so a label fed back to it fails and takes the fallback path.
    /// </summary>
    public static string Label(PlayMode m) => m switch
    {
        PlayMode.RepeatAll => "Repeat All",
        PlayMode.RepeatOne => "Repeat One",
        PlayMode.Shuffle => "Shuffle",
        PlayMode.Manual => "Manual",
        _ => "Auto"
    };

    /// <summary>La marca corta sobre el reloj de la barra de abajo — siempre cabe.</summary>
    public static string Key(PlayMode m) => m switch
    {
        PlayMode.RepeatAll or PlayMode.RepeatOne => "R",
        PlayMode.Shuffle => "X",
        PlayMode.Manual => "M",
        _ => "A"
    };

    /// <summary>
    /// Lo que dice el modo —segoe-mdl2— sobre el reloj de la barra: más leíble
    /// que la rúnica "R"/"X" que antes se pegaba a la pastilla y le robaba
    /// ancho, y el color ya viene del estilo (acento). El texto de todas formas
    /// limpia el glifo y explica el modo en la nota.
    /// </summary>
    public static string Icon(PlayMode m) => m switch
    {
        PlayMode.RepeatAll => "\uE8EE",
        PlayMode.RepeatOne => "\uE8ED",
        PlayMode.Shuffle => "\uE8B1",
        PlayMode.Manual => "\uE769",
        _ => "\uE72A" // Auto: la fila que sigue (Sequence/Forward)
    };

    /// <summary>La nota de una línea que explica cada modo en la barra de abajo.</summary>
    public static string Hint(PlayMode m) => m switch
    {
        PlayMode.RepeatAll => "Al terminar la lista vuelve a la primera.",
        PlayMode.RepeatOne => "Repite la pista que suena (sin Crossfade).",
        PlayMode.Shuffle => "Al azar sin repetir hasta agotar la lista; después baraja de nuevo.",
        PlayMode.Manual => "Termina la pista y espera.",
        _ => "Sigue la lista y para al final."
    };

    /// <summary>
    /// Un valor guardado que este build no conoce cae al parser anterior:
    /// Auto, o Repeat All si repetía; sin modo automático, Manual.
    /// </summary>
    public static PlayMode Parse(string? text, bool autoMode, bool loop)
        => Enum.TryParse(text, out PlayMode m)
            ? m
            : autoMode ? (loop ? PlayMode.RepeatAll : PlayMode.Auto) : PlayMode.Manual;
}
