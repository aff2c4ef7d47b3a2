using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace ZenvaTec.Models
{
    /// <summary>Un mensaje de una sala, tal como lo manda el servidor.</summary>
    public sealed class CommunityMessage
    {
        public long Id { get; init; }
        public CommunityAuthor Author { get; init; } = CommunityAuthor.From(null);
        public bool Mine { get; init; }
        public bool Deleted { get; init; }
        public string Text { get; init; } = "";

        /// <summary>UTC.</summary>
        public DateTime CreatedAt { get; init; }

        public static CommunityMessage From(JsonNode n) => new()
        {
            Id = Num(n, "id"),
            Author = CommunityAuthor.From(n["author"]),
            Mine = Flag(n, "mine"),
            Deleted = Flag(n, "deleted"),
            Text = CommunityAuthor.Str(n, "text"),
            CreatedAt = Utc(n, "created_at") ?? default,
        };

        /// <summary>The "messages" array; a missing array gives no messages and null items are skipped.</summary>
        public static List<CommunityMessage> ListFrom(JsonNode? n)
            => (n as JsonArray)?.Where(m => m != null).Select(m => From(m!)).ToList() ?? new();

        /// <summary>A whole-number field, or 0 when it is missing or not a whole number.</summary>
        public static long Num(JsonNode? n, string name)
            => n is JsonObject o && o.TryGetPropertyValue(name, out var v) && v is JsonValue j
               && j.TryGetValue<long>(out var l) ? l : 0;

        /// <summary>Only a JSON literal true counts.</summary>
        internal static bool Flag(JsonNode? n, string name)
            => n?[name]?.GetValueKind() is System.Text.Json.JsonValueKind.True;

        /// <summary>
        /// A time without an offset is read as UTC, one with an offset is converted to UTC; null
        /// when missing or unreadable.
        /// </summary>
        internal static DateTime? Utc(JsonNode? n, string name)
            => DateTime.TryParse(CommunityAuthor.Str(n, name), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ? at : null;
    }
}
