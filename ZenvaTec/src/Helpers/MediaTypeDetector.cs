/*
 * Sorts a file path into Audio, Video or Unknown by its extension, using two sets that ignore
 * case. IsSupportedMedia and GetAllExtensions read the same sets. The open-file filter uses its
 * own fixed pattern list.
 */
using System.IO;
using ZenvaTec.Models;

namespace ZenvaTec.Helpers;

/// <summary>Detecta si un archivo es audio, video o un tipo no soportado.</summary>
public static class MediaTypeDetector
{
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".aac", ".ogg", ".wma", ".m4a", ".opus", ".aiff", ".ape"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".mov", ".avi", ".mpeg", ".mpg", ".wmv", ".flv", ".webm", ".m4v", ".ts", ".m2ts", ".vob"
    };

    public static MediaType Detect(string filePath)
    {
        // An empty or blank path gives Unknown before any extension lookup.
        if (string.IsNullOrWhiteSpace(filePath)) return MediaType.Unknown;
        // The extension includes the dot, matching the set entries; a path without one gives ""
        // and falls through to Unknown.
        string ext = Path.GetExtension(filePath);
        if (AudioExtensions.Contains(ext)) return MediaType.Audio;
        if (VideoExtensions.Contains(ext)) return MediaType.Video;
        return MediaType.Unknown;
    }

    public static bool IsSupportedMedia(string filePath) => Detect(filePath) != MediaType.Unknown;

    public static string[] GetAllExtensions()
    {
        var all = new List<string>();
        all.AddRange(AudioExtensions);
        all.AddRange(VideoExtensions);
        return all.ToArray();
    }

    /// <summary>Filtro para el diálogo Abrir archivo.</summary>
    public static string GetOpenFileFilter()
    {
        // These patterns form a separate, shorter list, so .opus or .ts are not in these filters,
        // although Detect accepts them.
        string audioExtensions = string.Join(";", new[] { "*.mp3", "*.wav", "*.flac", "*.aac", "*.ogg", "*.wma", "*.m4a" });
        string videoExtensions = string.Join(";", new[] { "*.mp4", "*.mkv", "*.mov", "*.avi", "*.mpeg", "*.wmv", "*.webm" });
        string all = audioExtensions + ";" + videoExtensions;
        // Descriptions and patterns alternate, separated by "|", which is the shape the file
        // dialog's Filter expects.
        return $"Todos los medios|{all}|Audio|{audioExtensions}|Video|{videoExtensions}|Todos los archivos|*.*";
    }
}
