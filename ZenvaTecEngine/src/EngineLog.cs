namespace ZenvaTec.Engine;

/// <summary>Registro del motor. Los mensajes llegan a la consola (ZenvaTec.Device → consola) y,
/// vía <see cref="Operator"/>, sustituyen al "FRACASO" críptico por texto llano.</summary>
public static class EngineLog
{
    /// <summary>Todos los mensajes del motor (subsistema e importancia).</summary>
    public static event Action<EngineLogLevel, string>? Message;

    /// <summary>Los que debe leer el operador: ventana de arranque y estado en pantalla.</summary>
    public static event Action<string>? Notice;

    /// <summary>Algo que el operador debe saber. <paramref name="message"/> en lenguaje llano.</summary>
    internal static void Operator(string message)
    {
        // Operator notices also go to Message as warnings, so the console keeps a record of what
        // the operator was told.
        Warn(message);
        Notice?.Invoke(message);
    }

    internal static void Info(string message) => Message?.Invoke(EngineLogLevel.Info, message);
    internal static void Warn(string message) => Message?.Invoke(EngineLogLevel.Warning, message);

    /// <summary>
    /// Only the exception type and message are added, with no stack trace. With no subscriber, the
    /// message is dropped.
    /// </summary>
    internal static void Error(string message, Exception? ex = null) =>
        Message?.Invoke(EngineLogLevel.Error, ex is null ? message : $"{message} :: {ex.GetType().Name}: {ex.Message}");
}
