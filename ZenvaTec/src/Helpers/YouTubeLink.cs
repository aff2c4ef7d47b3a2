using System.Text.RegularExpressions;

namespace ZenvaTec.Helpers;

/// <summary>
/// Enlaces de YouTube tal como los pega el operador: de un video (watch, youtu.be, shorts, live,
/// embed) o de un canal (@nombre, channel, c, user), que es su transmisión en vivo.
/// </summary>
public static class YouTubeLink
{
    private static readonly Regex VideoId = new("^[A-Za-z0-9_-]{11}$", RegexOptions.Compiled);

    /// <summary>Path starts of a channel address.</summary>
    private static readonly string[] ChannelKinds = ["channel", "c", "user"];

    /// <summary>
    /// The canonical address: https://www.youtube.com/watch?v=ID for a video (tracking and list
    /// parameters dropped), or the channel's /live address for a channel. Null when the text is
    /// not a YouTube link.
    /// </summary>
    public static string? Normalize(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        // "youtu.be/…" pasted without its scheme.
        if (!t.Contains("://", StringComparison.Ordinal)) t = "https://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;

        string host = uri.Host.ToLowerInvariant();
        string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (host == "youtu.be")
            return parts.Length > 0 ? Watch(parts[0]) : null;
        if (host is not ("youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com")) return null;
        if (parts.Length == 0) return null;

        switch (parts[0])
        {
            case "watch":
                return Watch(Query(uri, "v"));
            case "shorts" or "live" or "embed" or "v" when parts.Length > 1:
                return Watch(parts[1]);
        }
        // A channel link, with or without /live, means the channel's live.
        if (parts[0].StartsWith('@') && parts[0].Length > 1)
            return $"https://www.youtube.com/{parts[0]}/live";
        if (ChannelKinds.Contains(parts[0]) && parts.Length > 1)
            return $"https://www.youtube.com/{parts[0]}/{parts[1]}/live";
        return null;
    }

    /// <summary>True for a channel's live address (…/@name/live, …/channel/ID/live…), which follows
    /// whatever the channel airs.</summary>
    public static bool IsChannelLive(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && parts[^1] == "live"
            && (parts.Length == 2 && parts[0].StartsWith('@') || parts.Length == 3 && ChannelKinds.Contains(parts[0]));
    }

    private static string? Watch(string? id)
        => id != null && VideoId.IsMatch(id) ? "https://www.youtube.com/watch?v=" + id : null;

    private static string? Query(Uri uri, string name)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0 && pair[..eq] == name) return Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }
}
