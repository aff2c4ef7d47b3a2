using System.IO;
using System.Text.RegularExpressions;
using ZenvaTec.Helpers;

namespace ZenvaTec.Services;

/// <summary>
/// Locución de la hora con un banco de audios ya producidos. Cada fichero
/// se nombra con un número y una palabra del tiempo ("h"/"hora" para horas,
/// "m"/"min"/"minutos" para minutos) en cualquier orden: "15h", "h15",
/// "20 minutos" funcionan. La hora en punto prueba primero con un audio
/// propio ("hora 20 en punto", "h20o", "h 20 00") y, si no está, usa el de
/// las horas.
/// </summary>
public static class TimeAnnouncer
{
    private static readonly string[] HourWords = { "h", "hr", "hrs", "hora", "horas" };
    private static readonly string[] MinuteWords = { "m", "min", "mins", "minuto", "minutos" };

    /// <summary>Carpeta que acompaña al programa: <c>Voces\Hora</c> junto al
    /// ejecutable.</summary>
    public static string BundledFolder =>
        Path.Combine(AppContext.BaseDirectory, "Voces", "Hora");

    /// <summary>Carpeta configurada, o la del programa si no hay ninguna.</summary>
    public static string FolderOr(string folder) =>
        string.IsNullOrWhiteSpace(folder) ? BundledFolder : folder;

    /// <summary>
    /// Ficheros a locutar para la hora dada, en el orden en que han de sonar:
    /// uno si la hora es en punto, o horas seguidas de minutos. Vacío si falta
    /// el audio de la hora.
    /// </summary>
    public static IReadOnlyList<string> FilesFor(string folder, DateTime time)
    {
        var files = AudioFiles(folder);

        // The o'clock clip is tried only at minute 0. Without one, 20:00 plays the hour clip
        // followed by a minute-0 clip, if the folder has one.
        if (time.Minute == 0)
        {
            var oClock = FindOClock(files, time.Hour);
            if (oClock != null) return new[] { oClock };
        }

        var hour = Find(files, HourWords, time.Hour);
        // A missing hour clip gives silence, even if the minute clip exists.
        if (hour == null) return Array.Empty<string>();

        var minute = Find(files, MinuteWords, time.Minute);
        return minute == null ? new[] { hour } : new[] { hour, minute };
    }

    /// <summary>(horas cubiertas, minutos cubiertos) de la carpeta, para avisar de huecos.</summary>
    public static (int Hours, int Minutes) Coverage(string folder)
    {
        var files = AudioFiles(folder);
        // Hours are counted over 0–23 and minutes over 0–59, so full coverage is (24, 60).
        return (Enumerable.Range(0, 24).Count(h => Find(files, HourWords, h) != null),
                Enumerable.Range(0, 60).Count(m => Find(files, MinuteWords, m) != null));
    }

    /// <summary>
    /// A missing folder gives no files, so FilesFor returns an empty list.
    /// </summary>
    private static List<string> AudioFiles(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Where(MediaTypeDetector.IsSupportedMedia).ToList()
            : new List<string>();

    private static string? FindOClock(List<string> files, int hour)
    {
        var words = string.Join("|", HourWords);
        var pattern = new Regex(
            $@"^(?:{words})[ _\-]?0*{hour}[ _\-]?(?:o|00|punto|en ?punto)$",
            RegexOptions.IgnoreCase);
        return files.FirstOrDefault(f => pattern.IsMatch(Path.GetFileNameWithoutExtension(f)));
    }

    private static string? Find(List<string> files, string[] words, int value)
    {
        var alternation = string.Join("|", words);
        // The anchors keep the number exact: for value 1, "h15" does not match. Matching ignores
        // case, and when several files match, the first one enumerated wins.
        var pattern = new Regex(
            // "15h", "h15", "15 hora", "hora 15"... el número puede ir antes o
            // después de la palabra.
            $@"^(?:(?:{alternation})[ _\-]?0*{value}|0*{value}[ _\-]?(?:{alternation}))$",
            RegexOptions.IgnoreCase);
        return files.FirstOrDefault(f => pattern.IsMatch(Path.GetFileNameWithoutExtension(f)));
    }
}
