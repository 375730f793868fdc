/*
 * User record inside an agent task's JSON. The email, guid and externalSourceId keys must be
 * present, though each may be null; the name key may be missing altogether.
 */
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TallatixUserListRecordForAgentTask
    {
        [JsonProperty(PropertyName = "email", Required = Required.AllowNull)]
        public string? Email { get; set; }

        [JsonProperty(PropertyName = "guid", Required = Required.AllowNull)]
        public string? Guid { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        [JsonProperty("externalSourceId", Required = Required.AllowNull)]
        public string? ExternalSourceId { get; set; }
    }
}
