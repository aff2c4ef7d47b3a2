using ZenvaTec.Engine;

namespace ZenvaTec.Services;

/// <summary>
/// Perfil de rendimiento: tasas de monitores, miniaturas y gráficos, preset de x264, búfer de salida y
/// caché de VLC para archivos, red y entradas en vivo.
/// </summary>
public sealed record PerformanceProfile(
    string Key,
    string Name,
    string Description,
    int ProgramFps,
    int PreviewFps,
    int ThumbnailFps,
    int GraphicsFps,
    string X264Preset,
    int OutputBufferFrames,
    int FileCachingMs,
    int NetworkCachingMs,
    int LiveCachingMs)
{
    public static readonly PerformanceProfile Saver = new(
        "Saver", "PC modesta o antigua",
        "Monitores a 20 fps, miniaturas a 5 fps, x264 «superfast». Lo justo para que una PC de 4 núcleos o "
        + "con poca memoria emita sin cortes.",
        20, 15, 5, 15, "superfast", 6, 500, 1500, 300);

    public static readonly PerformanceProfile Balanced = new(
        "Balanced", "Equilibrado",
        "Monitores a 30 fps, miniaturas a 10 fps, x264 «veryfast».",
        30, 25, 10, 25, "veryfast", 8, 300, 1000, 300);

    public static readonly PerformanceProfile Max = new(
        "Max", "Máximo (usa más procesador y RAM)",
        "Todo a 30 fps, x264 «faster» (mejor imagen por kbps), búferes grandes en RAM: más margen ante "
        + "discos lentos y redes inestables.",
        30, 30, 15, 30, "faster", 30, 1000, 3000, 500);
}

/// <summary>
/// El perfil vigente: se resuelve a partir de la elección del usuario y el hardware, y se vuelca en el
/// ajuste del motor.
/// </summary>
public static class Performance
{
    public static event Action? Changed;

    /// <summary>
    /// Any other choice, including "Auto", is decided by hardware. Max is never picked
    /// automatically.
    /// </summary>
    public static PerformanceProfile Resolve(string choice, HardwareInfo hardware) => choice switch
    {
        nameof(PerformanceProfile.Saver) => PerformanceProfile.Saver,
        nameof(PerformanceProfile.Balanced) => PerformanceProfile.Balanced,
        nameof(PerformanceProfile.Max) => PerformanceProfile.Max,
        _ => hardware.IsModest ? PerformanceProfile.Saver : PerformanceProfile.Balanced,
    };

    public static void Apply(string choice, HardwareInfo hardware)
    {
        Choice = choice;
        // Current is set before the tuning copy and the event, so Changed handlers and
        // ProgramFormat see the new profile.
        Current = Resolve(choice, hardware);
        // Only caching and the output buffer go to the engine here. The fps fields and preset are
        // read from Current by their users.
        EngineTuning.FileCachingMs = Current.FileCachingMs;
        EngineTuning.NetworkCachingMs = Current.NetworkCachingMs;
        EngineTuning.LiveCachingMs = Current.LiveCachingMs;
        EngineTuning.OutputBufferFrames = Current.OutputBufferFrames;
        Changed?.Invoke();
    }

    /// <summary>Decodificación por hardware: activa salvo que el motor esté en «none».</summary>
    public static bool GpuDecoding => EngineTuning.HardwareDecoding != "none";
    public static void SetGpuDecoding(bool on) => EngineTuning.HardwareDecoding = on ? "any" : "none";

    /// <summary>
    /// Until Apply runs, the profile is Balanced, even on modest hardware.
    /// </summary>
    public static PerformanceProfile Current { get; private set; } = PerformanceProfile.Balanced;
    public static string Choice { get; private set; } = "Auto";
}
