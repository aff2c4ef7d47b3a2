namespace ZenvaTec.Services;

/// <summary>
/// Un solo lugar para el encoder H.264 de las salidas: nombres, argumentos y
/// velocidad.
/// </summary>
public static class VideoEncoders
{
    /// <summary>Nombre legible del encoder para los logs y la barra de estado
    /// (evita exponer "libx264"/"nvenc" crudos al usuario).</summary>
    public static string DisplayName(string encoder) => encoder switch
    {
        "nvenc" => "placa NVIDIA",
        "qsv" => "Intel Quick Sync",
        "amf" => "placa AMD",
        _ => "procesador (x264)",
    };

    /// <summary>
    /// El encoder que se usa de verdad: el elegido si esta PC lo tiene (x264 siempre); con
    /// "auto", la primera placa que funciona (NVIDIA, Intel, AMD) y si no hay, el procesador.
    /// </summary>
    public static string Resolve(string chosen, IReadOnlyCollection<string> working) => chosen switch
    {
        "auto" => working.FirstOrDefault() ?? "x264",
        _ => working.Contains(chosen) ? chosen : "x264",
    };

    /// <summary>
    /// Argumentos ffmpeg del encoder de video (pix_fmt y GOP los pone el que
    /// llama). <paramref name="lowLatency"/>: afinación low-latency donde el
    /// encoder la ofrece.
    /// </summary>
    public static string Args(string encoder, int kbps, bool lowLatency)
    {
        // Constant bitrate with a two-second buffer, e.g. 6000 kbps gives -b:v 6000k -maxrate
        // 6000k -bufsize 12000k.
        var br = $"-b:v {kbps}k -maxrate {kbps}k -bufsize {kbps * 2}k";
        // Any unrecognised encoder name falls back to libx264. Only nvenc and x264 react to
        // lowLatency.
        return encoder switch
        {
            "nvenc" => $"-c:v h264_nvenc -preset p4 {(lowLatency ? "-tune ll " : "")}-rc cbr {br}",
            "qsv" => $"-c:v h264_qsv -preset veryfast {br}",
            "amf" => $"-c:v h264_amf -quality speed -rc cbr {br}",
            _ => $"-c:v libx264 -preset {Performance.Current.X264Preset} {(lowLatency ? "-tune zerolatency " : "")}{br}",
        };
    }
}
