using ZenvaTec.Engine.Audio;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Qué se captura y cómo. Los campos de la ventana identifican el PROCESO, no el hwnd: cuando se cierra y
/// el programa se reabre, el hwnd cambia pero el proceso y la clase son los mismos.
/// </summary>
public sealed record WindowCaptureOptions
{
    /// <summary>
    /// Decides which search Attach runs. Monitor looks up a screen. Every other value is treated as
    /// a window search, and only that path starts the window's own process sound when Audio is
    /// Application.
    /// </summary>
    public CaptureTarget Target { get; init; }

    /// <summary>Proceso de la ventana (el nombre de su .exe, sin la extensión).</summary>
    public string ProcessName { get; init; } = "";

    /// <summary>Clase Win32 de la ventana: distingue las de cada programa cuando hay varias.</summary>
    public string WindowClass { get; init; } = "";

    /// <summary>Título en el momento de elegir: sólo una pista, puede cambiar (el de una pestaña, un documento).</summary>
    public string WindowTitle { get; init; } = "";

    /// <summary>Ventana elegida. Si coincide con una que existe, se toma esa; si no, se busca por proceso y clase.</summary>
    public long WindowHandle { get; init; }

    /// <summary>Pantalla: el nombre que dio el escritorio. Si no existe, se busca por <c>MonitorNumber</c>.</summary>
    public string MonitorDevice { get; init; } = "";

    /// <summary>Pantalla por número: el respaldo cuando el nombre no existe (otro \\.\DISPLAYn tras cambiar cables).</summary>
    public int MonitorNumber { get; init; } = 1;

    /// <summary>Tasa máxima de entrega, en cuadros por segundo.</summary>
    public int Fps { get; init; } = 30;

    /// <summary>Que el puntero salga dentro de la captura.</summary>
    public bool ShowCursor { get; init; } = true;

    /// <summary>
    /// Recortar la barra de título y los bordes de la ventana, dejando el área cliente.
    /// </summary>
    public bool ContentOnly { get; init; } = true;

    /// <summary>Recorte extra por la izquierda en píxeles, encima del automático.</summary>
    public int CropLeft { get; init; }

    /// <summary>Recorte extra en píxeles, a mano, encima del automático.</summary>
    public int CropTop { get; init; }

    /// <summary>Recorte extra por la derecha en píxeles, encima del automático.</summary>
    public int CropRight { get; init; }

    /// <summary>Recorte extra por abajo en píxeles, encima del automático.</summary>
    public int CropBottom { get; init; }

    /// <summary>
    /// Only the Windows.Graphics.Capture backend is given this, and ShowCursor. The desktop
    /// duplication fallback gets neither. A change in frame size still gives a new shared texture
    /// with either backend.
    /// </summary>
    public bool FollowResize { get; init; } = true;

    /// <summary>Qué sonido acompaña: ninguno, el del proceso que se captura, o todo menos el de ZenvaTec.</summary>
    public CaptureAudio Audio { get; init; }

    /// <summary>
    /// Devolución a la llamada: la salida de audio por donde entra lo que suene en esta entrada (la tarjeta de la
    /// llamada, o el cable virtual que va a ella), como el micrófono sin ZenvaTec. Vacía: sin devolución.
    /// </summary>
    public string ReturnDevice { get; init; } = "";
}
