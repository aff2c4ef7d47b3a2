namespace ZenvaTec.Models;

/// <summary>
/// Un pad de disparo rápido: arrastra un archivo y queda a un toque despues. Label y Color
/// se derivan del archivo si se dejan vacios (etiqueta = nombre sin extensión; color =
/// uno estable según el tipo), pero se pueden fijar a mano y quedan guardados.
/// </summary>
public sealed class PadDefinition
{
    /// <summary>
    /// Only Path is needed to fire the pad; Label and Color stay empty unless set by hand, and only
    /// then are they saved.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    /// <summary>El disparo reproduce en bucle.</summary>
    public bool Loop { get; set; }
    /// <summary>Combinación global (p. ej. "Ctrl+Alt+F1"). Vacia = sin atajo.</summary>
    public string Hotkey { get; set; } = string.Empty;
}
