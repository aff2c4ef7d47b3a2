using System.Net.Http.Headers;
using System.Text;
using ZenvaTec.Models;

namespace ZenvaTec.Services.Streaming;

/// <summary>
/// El título al aire hacia un montaje de Icecast: la actualización de metadata del
/// administrador (<c>/admin/metadata?mode=updinfo</c>), con la cuenta de fuente del destino —
/// Icecast la acepta para su propio montaje. Shoutcast va por ShoutcastSource.SendMetadataAsync.
/// </summary>
public static class IcecastMetadata
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Failures are only logged, as for Shoutcast.</summary>
    public static async Task SendAsync(StreamDestination d, string song, LoggingService logger)
    {
        try
        {
            // The same server, account and mount FFmpeg streams to; an icecast:// address without
            // a port is on 8000, as for FFmpeg.
            var target = new Uri(StreamArgs.IcecastUrl(d));
            var user = target.UserInfo.Split(':', 2);
            bool latin = d.MetadataLatin1;
            var url = $"http://{target.Host}:{(target.IsDefaultPort ? 8000 : target.Port)}/admin/metadata?mode=updinfo" +
                      $"&mount={Escape(target.AbsolutePath, Encoding.UTF8)}&song={Escape(song, latin ? Encoding.Latin1 : Encoding.UTF8)}" +
                      (latin ? "&charset=ISO-8859-1" : "");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; ZenvaTec)");
            var credentials = Uri.UnescapeDataString(user[0]) + ":" + (user.Length > 1 ? Uri.UnescapeDataString(user[1]) : "");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            using var answer = await Http.SendAsync(request);
            if (!answer.IsSuccessStatusCode)
                logger.Warn($"Icecast «{d.Name}»: no aceptó el título ({(int)answer.StatusCode})");
        }
        catch (Exception ex)
        {
            logger.Warn($"Icecast «{d.Name}»: no se pudo mandar el título ({ex.Message})");
        }
    }

    /// <summary>Unreserved-only percent encoding of the text's bytes, e.g. "é" is %C3%A9 in UTF-8
    /// and %E9 in Latin-1; "/" is escaped too.</summary>
    static string Escape(string text, Encoding encoding)
    {
        var sb = new StringBuilder();
        foreach (byte b in encoding.GetBytes(text))
        {
            if (char.IsAsciiLetterOrDigit((char)b) || b is (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~')
                sb.Append((char)b);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}
