using System.IO;
using System.Text;

namespace ZenvaTec.Services;

/// <summary>
/// Paquete para soporte: resumen del estado, cola del log de la sesión
/// y errores recientes.
/// </summary>
public sealed record SupportBundle(
    string Summary,
    string LogTail,
    int LogLines,
    IReadOnlyList<string> Errors)
{
    public const int MaxLines = 2000;
    public const int MaxErrors = 50;

    /// <summary>
    /// Construye el paquete a partir del log de la sesión. El log se trunca
    /// a <see cref="MaxLines"/> líneas o a 256 KB — lo que llegue antes.
    /// La lectura usa FileShare.ReadWrite para poder abrir el log mientras
    /// se sigue escribiendo.
    /// </summary>
    public static SupportBundle Build(string summary, string logPath)
    {
        const int maxBytes = 256 * 1024;

        // Lines are scrubbed before any trimming, so the byte limit below applies to the text
        // actually shipped.
        var lines = ReadTail(logPath, maxBytes)
            .Select(LogScrubber.Clean)
            .ToList();
        if (lines.Count > MaxLines) lines = lines.Skip(lines.Count - MaxLines).ToList();

        var tail = string.Join("\n", lines);
        // Scrubbing can change the length, so the byte cap is checked again here. Each pass drops
        // about 5% of the oldest lines, at least one: with 2000 lines, 100 go per pass. One line
        // always remains, even if it alone exceeds the cap.
        while (Encoding.UTF8.GetByteCount(tail) > maxBytes && lines.Count > 1)
        {
            lines.RemoveRange(0, Math.Max(1, lines.Count / 20));
            tail = string.Join("\n", lines);
        }

        // Errors are taken only from the kept lines, keeping the last 50.
        var errors = lines.Where(l => l.Contains("] [Error", StringComparison.Ordinal))
                         .TakeLast(MaxErrors)
                         .ToList();

        return new SupportBundle(
            LogScrubber.Clean(summary),
            tail,
            lines.Count,
            errors);
    }

    private static List<string> ReadTail(string path, int maxBytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last maxBytes are read. The start can fall inside a line or a multi-byte
            // UTF-8 character, which is why the first line is dropped below.
            long start = Math.Max(0L, stream.Length - maxBytes);
            stream.Seek(start, SeekOrigin.Begin);
            var data = new byte[stream.Length - start];
            int total = 0;
            // Read may return fewer bytes than asked. A zero read ends early if the file shrank
            // meanwhile.
            while (total < data.Length)
            {
                int read = stream.Read(data, total, data.Length - total);
                if (read == 0) break;
                total += read;
            }
            var all = Encoding.UTF8.GetString(data, 0, total).Split('\n')
                .Select(l => l.TrimEnd('\r')).ToList();
            // Si arrancamos a mitad de fichero, la primera línea probablemente esté
            // partida — se descarta.
            if (start > 0 && all.Count > 0) all.RemoveAt(0);
            while (all.Count > 0 && all[^1].Length == 0) all.RemoveAt(all.Count - 1);
            return all;
        }
        catch (IOException)
        {
            // A missing or locked log gives an empty tail instead of failing the bundle.
            // FileNotFoundException is an IOException.
            return new List<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }
}
