using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZenvaTec.Services.Licensing
{
/// <summary>The canonical text of a licence answer, the bytes the server signs: object keys
/// sorted by code unit, no whitespace, strings with only the escapes JSON requires, numbers
/// as they were written.</summary>
public static class CanonicalJson
{
    /// <summary>
    /// <paramref name="exceptField"/> is left out of the top-level object only, the way the
    /// signature member sits beside what it signs.
    /// </summary>
    public static string Encode(JsonElement root, string? exceptField = null)
    {
        var sb = new StringBuilder();
        Write(sb, root, exceptField);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, JsonElement e, string? except)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                bool first = true;
                foreach (var p in e.EnumerateObject().Where(p => p.Name != except).OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    String(sb, p.Name);
                    sb.Append(':');
                    Write(sb, p.Value, null);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                int i = 0;
                foreach (var item in e.EnumerateArray())
                {
                    if (i++ > 0) sb.Append(',');
                    Write(sb, item, null);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                String(sb, e.GetString()!);
                break;
            default:
                // Numbers, true, false and null keep their written text.
                sb.Append(e.GetRawText());
                break;
        }
    }

    /// <summary>
    /// Quote, backslash and control characters are escaped (the short forms where JSON has
    /// them, else \u00xx in lower case); everything else, non-ASCII included, goes as is.
    /// </summary>
    private static void String(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
}
