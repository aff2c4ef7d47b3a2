using System.IO;

namespace ZenvaTec.Models;

/// <summary>Lo que se eligió para esta presión de Rec, antes de empezar a escribir.</summary>
public class RecordingOptions
{
    /// <summary>
    /// mp3 and wav are the audio-only entries checked by IsAudioOnly. A new audio format has to be
    /// added in both places.
    /// </summary>
    public static readonly string[] Formats = { "mp4", "mkv", "mov", "mp3", "wav" };

    /// <summary>Solo audio: formatos sin vídeo.</summary>
    public static bool IsAudioOnly(string format) => format is "mp3" or "wav";

    public string Format { get; set; } = "mp4";
    public string Name { get; set; } = "";

    public bool Chosen { get; set; }
    public bool ManualName { get; set; }

    public static string AutoName(DateTime when) => $"ZenvaTec_{when:yyyy-MM-dd_HH-mm-ss}";

    /// <summary>
    /// A hand-typed name that cleans down to nothing falls back to the automatic timestamped name.
    /// </summary>
    public string BaseName(DateTime when)
        => ManualName && Clean(Name).Length > 0 ? Clean(Name) : AutoName(when);

    /// <summary>
    /// El nombre sin caracteres no válidos para un archivo: el texto viene a mano.
    /// </summary>
    public static string Clean(string? text)
        => new string((text ?? "").Trim()
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();

    /// <summary>El primer nombre que no choque: "nombre.ext", "nombre_2.ext"…</summary>
    public static string FreePath(string folder, string baseName, string ext)
    {
        string path = Path.Combine(folder, $"{baseName}.{ext}");
        // Numbering starts at 2: "clip.mp4", then "clip_2.mp4", "clip_3.mp4", until no file with
        // that name exists.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{baseName}_{n}.{ext}");
        return path;
    }
}
