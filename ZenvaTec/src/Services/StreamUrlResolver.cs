using System.IO;
using System.Net.Http;

namespace ZenvaTec.Services;

/// <summary>
/// Resuelve listas de radio (.pls / .m3u) a la URL directa del flujo.
/// </summary>
public static class StreamUrlResolver
{
    /// <summary>
    /// One client is shared by every resolve. The 5 s timeout applies to each request and surfaces
    /// to the caller as a cancellation exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>¿Es una lista de radio resoluble (http(s) + .pls / .m3u)?</summary>
    public static bool IsRadioPlaylist(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != "http" && u.Scheme != "https") return false;
        // AbsolutePath leaves out the query string, so "radio.pls?id=3" still counts as a
        // playlist.
        var ext = System.IO.Path.GetExtension(u.AbsolutePath);
        return ext.Equals(".pls", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".m3u", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Descarga la lista y devuelve la primera URL de flujo real, o la
    /// URL original si no resuelve.
    /// </summary>
    public static async Task<string> ResolveAsync(string url, CancellationToken token = default)
    {
        if (!IsRadioPlaylist(url)) return url;
        // Reading only the headers first lets the length check run before the body is downloaded.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        // A non-success status throws instead of falling back to the original URL. Network errors
        // propagate the same way.
        response.EnsureSuccessStatusCode();
        // Las listas reales son pequeñas; se rechaza antes de descargar algo desmesurado.
        if (response.Content.Headers.ContentLength is > 64 * 1024) return url;
        var content = await response.Content.ReadAsStringAsync(token);
        if (content.Length > 64 * 1024) return url;  // lista absurdamente larga
        var urlEncontrada = content.Split('\n')
            .Select(l => l.Trim())
            .Select(l => l.StartsWith("File", StringComparison.OrdinalIgnoreCase) && l.Contains('=')
                        ? l[(l.IndexOf('=') + 1)..].Trim() : l)
            .FirstOrDefault(l => !l.StartsWith('#') && Uri.TryCreate(l, UriKind.Absolute, out var lu)
                && (lu.Scheme == "http" || lu.Scheme == "https" || lu.Scheme == "rtmp"
                    || lu.Scheme == "rtsp" || lu.Scheme == "mms"));
        return urlEncontrada ?? url;
    }
}
