/*
 * Body of a migrated chat message, pairing a Graph BodyType with the content string; only these
 * two marked members serialize.
 */
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Teams
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MigrationChatBody
    {
        [JsonProperty(PropertyName = "contentType")]
        public BodyType ContentType { get; set; }

        [JsonProperty(PropertyName = "content")]
        public string Content { get; set; }
    }
}
