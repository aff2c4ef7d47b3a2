/*
 * Masks identifying and access-granting text in log lines through a fixed chain of regex
 * replacements. Order matters: the exact profile path goes before the generic users-folder
 * pattern, and URL credentials go before RTMP paths and e-mail addresses.
 */
using System.Text.RegularExpressions;

namespace ZenvaTec.Services;

/// <summary>
/// Removes from log text what identifies the user or grants access:
/// the user's folder, credentials in URLs, RTMP stream keys,
/// passwords, keys and tokens, and e-mail addresses.
/// </summary>
public static class LogScrubber
{
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly Regex UserFolder = new(
        @"\b[a-z]:[\\/]+(?:users|usuarios|documents and settings)[\\/]+[^\\/\r\n""'«»<>|:*?]+", Opt);
    private static readonly Regex UserInfo = new(
        @"\b([a-z][a-z0-9+.\-]*://)[^/\s@""'«»]+@", Opt);
    private static readonly Regex Rtmp = new(
        @"\b(rtmps?://[^/\s""'«»]+)(/[^\s""'«»]*)?", Opt);
    private static readonly Regex Secret = new(
        @"\b(stream[_\-]?key|streamid|passphrase|password|passwd|pass|pwd|key|token|secret|clave|contraseña)(""?\s*[=:]\s*""?)[^\s&""',;)\]}]+", Opt);
    private static readonly Regex Email = new(
        @"\b[a-z0-9._%+\-]+@[a-z0-9.\-]+\.[a-z]{2,}\b", Opt);

    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Profile paths of 3 characters or fewer, such as a bare drive root, are skipped so that
        // not every path on the drive is replaced.
        var t = home.Length > 3
            ? Regex.Replace(text, Regex.Escape(home), "%USER%", RegexOptions.IgnoreCase)
            : text;
        t = UserFolder.Replace(t, "%USER%");
        t = UserInfo.Replace(t, "$1****@");
        t = Rtmp.Replace(t, m => m.Groups[1].Value + HideStreamKey(m.Groups[2].Value));
        // The separator is kept, so password=abc becomes password=**** and "token": "x" becomes
        // "token": "****".
        t = Secret.Replace(t, "$1$2****");
        t = Email.Replace(t, "****@****");
        return t;
    }

    private static string HideStreamKey(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/")
            return path;

        var parts = path.TrimStart('/').Split('/', 2);
        return parts.Length == 2
            ? "/" + parts[0] + "/****"   // keep the application name, hide the key
            : "/****";
    }
}
