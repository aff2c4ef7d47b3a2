using System.Text.Json.Nodes;

namespace ZenvaTec.Models
{
    /// <summary>El estado de esta PC en la comunidad (el nodo «me» de la sincronización).</summary>
    public sealed class CommunityMe
    {
        public bool Banned { get; init; }

        /// <summary>UTC; null when not muted.</summary>
        public DateTime? MutedUntil { get; init; }

        public static CommunityMe? From(JsonNode? n) => n is JsonObject
            ? new CommunityMe
            {
                Banned = CommunityMessage.Flag(n, "banned"),
                MutedUntil = CommunityMessage.Utc(n, "muted_until"),
            }
            : null;
    }
}
