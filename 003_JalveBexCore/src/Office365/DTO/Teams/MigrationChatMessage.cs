/*
 * One migrated chat message with its creation time, sender and body under camel-case JSON names;
 * under opt-in serialization nothing else on the type is written.
 */
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.Office365.DTO.Teams
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MigrationChatMessage
    {
        [JsonProperty(PropertyName = "createdDateTime")]
        public DateTimeOffset CreatedDateTime { get; set; }

        [JsonProperty(PropertyName = "from")]
        public MigrationChatIdentity From { get; set; }

        [JsonProperty(PropertyName = "body")]
        public MigrationChatBody Body { get; set; }
    }
}
