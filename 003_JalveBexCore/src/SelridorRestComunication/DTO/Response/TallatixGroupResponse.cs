/*
 * Deserialized from Tallatix group JSON; Newtonsoft.Json fills the attributed private setters and
 * throws if "guid" or "displayName" is missing or null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestComunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TallatixGroupResponse
    {
        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string GroupId { get; private set; }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; private set; }
    }
}
