using System.Text.Json.Nodes;

namespace ZenvaTec.Models
{
    /// <summary>Una sala de la lista que manda el servidor («rooms»).</summary>
    public sealed class CommunityRoom
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Description { get; init; } = "";
        public bool Writable { get; init; }

        /// <summary>Id of the newest message in the room.</summary>
        public long LastId { get; init; }

        public int Unread { get; init; }

        public static CommunityRoom From(JsonNode n) => new()
        {
            Code = CommunityAuthor.Str(n, "code"),
            Name = CommunityAuthor.Str(n, "name"),
            Description = CommunityAuthor.Str(n, "description"),
            Writable = CommunityMessage.Flag(n, "writable"),
            LastId = CommunityMessage.Num(n, "last_id"),
            Unread = (int)CommunityMessage.Num(n, "unread"),
        };
    }
}
