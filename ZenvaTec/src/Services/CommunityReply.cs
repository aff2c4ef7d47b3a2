using System.Text.Json.Nodes;

namespace ZenvaTec.Services
{
    // Respuesta de la API de comunidad
    public sealed record CommunityReply(bool Ok, string Reason, string Message, JsonNode? Body)
    {
        /// <summary>
        /// A reply whose Reason equals this value counts as offline.
        /// </summary>
        public const string Offline = "OFFLINE";
        public bool IsOffline => Reason == Offline;
    }
}
