namespace ZenvaTec.Engine;

/// <summary>
/// Ajustes de caching y buffers.
/// </summary>
public static class EngineTuning
{
    /// <summary>Lectura de archivo local.</summary>
    public static int FileCachingMs { get; set; } = 300;
    /// <summary>Red en general.</summary>
    public static int NetworkCachingMs { get; set; } = 1000;
    /// <summary>Directo en vivo.</summary>
    public static int LiveCachingMs { get; set; } = 300;
    /// <summary>Decodificación por hardware.</summary>
    public static string HardwareDecoding { get; set; } = "none";
    /// <summary>Colchón de salida, en cuadros.</summary>
    public static int OutputBufferFrames { get; set; } = 8;
}
