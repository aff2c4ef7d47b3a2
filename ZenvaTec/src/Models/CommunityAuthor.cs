/*
 * Builds a message author from a JSON node and composes a single display line for it.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace ZenvaTec.Models
{
    /// <summary>Quién escribe, tal como lo envía el propio servidor (las líneas ya vienen hechas).</summary>
    public sealed record CommunityAuthor(string Name, string Org, string City, string Country, bool Staff, string Device)
    {
        /// <summary>
        /// Staff is set only by a JSON true literal; the string "true" reads as false.
        /// </summary>
        public static CommunityAuthor From(JsonNode? n)
            => new(Str(n, "name"), Str(n, "org"), Str(n, "city"), Str(n, "country"),
                   n?["staff"]?.GetValueKind() is System.Text.Json.JsonValueKind.True, Str(n, "device"));

        /// <summary>
        /// Returns "" unless the node is an object whose property holds a string value; a number,
        /// for example, yields "".
        /// </summary>
        internal static string Str(JsonNode? n, string name)
            => n is JsonObject o && o.TryGetPropertyValue(name, out var v) && v is JsonValue j
               && j.TryGetValue<string>(out var s) ? s : "";

        /// <summary>
        /// Staff authors get a fixed support label. Otherwise only non-blank Name, Org and City are
        /// joined, so "N", "", "Lima" gives "N · Lima".
        /// </summary>
        public string Line => Staff ? "ELVEVAN · Soporte"
            : string.Join(" · ", new[] { Name, Org, City }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
