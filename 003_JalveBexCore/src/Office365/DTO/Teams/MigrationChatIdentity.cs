/*
 * Sender identity of a migrated chat message, wrapping a user under the JSON "user" key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Teams
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MigrationChatIdentity
    {
        [JsonProperty(PropertyName = "user")]
        public MigrationChatUser User { get; set; }
    }
}
