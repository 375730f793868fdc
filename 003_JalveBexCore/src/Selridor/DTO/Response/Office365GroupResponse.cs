/*
 * Office 365 group as read from JSON. The setters are private, so the deserializer sets these
 * properties through their JsonProperty attributes. The guid, externalSourceId (exposed as
 * GroupId) and displayName keys must be present but may be null.
 */
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Office365GroupResponse
    {
        [JsonProperty("guid", Required = Required.AllowNull)]
        public string? Guid { get; private set; }

        [JsonProperty("externalSourceId", Required = Required.AllowNull)]
        public string? GroupId { get; private set; }

        [JsonProperty("displayName", Required = Required.AllowNull)]
        public string? DisplayName { get; private set; }

        [JsonProperty("service")]
        public ServiceListRecord? Service { get; private set; }

        [JsonProperty("deleted")]
        public bool Deleted { get; private set; }
    }
}
