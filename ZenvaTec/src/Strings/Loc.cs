namespace ZenvaTec.Strings;

/// <summary>Textos de la interfaz buscados por clave. Una clave desconocida se muestra tal cual.</summary>
public static class Loc
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["graphics.nobackdrop"] = "Sin imagen en el previo ni en el programa",
    };

    public static string Text(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
