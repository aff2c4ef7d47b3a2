using ZenvaTec.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenvaTec.Helpers;

public sealed record FfmpegBuild(string Name, string Path);

/// <summary>
/// Resolución de FFmpeg compartida por la captura, la emisión y las
/// comprobaciones: la ruta puede ser un fichero suelto, un nombre accesible
/// por el PATH o una ruta relativa al programa.
/// </summary>
public static class FfmpegLocator
{
    private const string LegacyFolder = "ffmpeg-legado";

    /// <summary>
    /// FFmpeg 8.1 sigue siendo el valor por defecto. FFmpeg 5.1.2 se ofrece como
    /// alternativa de compatibilidad para las tarjetas antiguas, en su propia
    /// carpeta y con su possible ruta personalizada.
    /// </summary>
    public static IReadOnlyList<FfmpegBuild> Builds(string? configured)
    {
        // The first entry is always the resolved configured path. The legacy build is only offered
        // when that path sits in the program folder and its file exists.
        string currentPath = Resolve(configured);
        string programFolder = AppDomain.CurrentDomain.BaseDirectory;
        // Trailing backslashes are trimmed because BaseDirectory ends with one and
        // GetDirectoryName does not. The comparison ignores case.
        bool currentIsDefault = string.Equals(
            System.IO.Path.GetDirectoryName(currentPath)?.TrimEnd('\\'),
            programFolder.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
        var builds = new List<FfmpegBuild>
        {
            new(currentIsDefault ? "FFmpeg 8.1" : "FFmpeg configurado", currentPath),
        };

        string legacyPath = System.IO.Path.Combine(programFolder, LegacyFolder, "ffmpeg.exe");
        if (currentIsDefault && File.Exists(legacyPath))
        {
            builds.Add(new("FFmpeg 5.1.2 (placas antiguas)", legacyPath));
        }

        return builds;
    }

    /// <summary>
    /// For example "C:\App\ffmpeg.exe|C:\App\ffmpeg-legado\ffmpeg.exe". It changes whenever the
    /// resolved path or the presence of the legacy build changes.
    /// </summary>
    public static string Signature(string? configured)
        => string.Join("|", Builds(configured).Select(static b => b.Path));

    public static string ForEncoder(AppSettings settings, string encoder)
    {
        // A per-encoder path is used only while its file exists; otherwise the global setting
        // applies.
        return settings.EncoderFfmpeg.TryGetValue(encoder, out string? path) && File.Exists(path)
            ? path
            : Resolve(settings.FfmpegPath);
    }

    public static string Resolve(string? configured)
    {
        string path = string.IsNullOrWhiteSpace(configured) ? "ffmpeg.exe" : configured;
        // For a relative value only the file name is kept and tried next to the program. For
        // example "tools\ffmpeg" becomes "<program>\ffmpeg.exe" if that file exists. If not, the
        // value is returned unchanged for lookup elsewhere, such as PATH.
        if (!System.IO.Path.IsPathRooted(path))
        {
            string name = System.IO.Path.GetFileName(path);
            if (!System.IO.Path.HasExtension(name)) name += ".exe";
            string near = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            if (File.Exists(near)) return near;
        }
        return path;
    }
}
