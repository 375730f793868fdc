/*
 * Identifies an unprotected object by its external source id, which must be non-null when
 * serialized. Type and metadata are omitted from the JSON when they are null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class UnprotectedObjectRequest
    {
        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public required string ExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string? Type { get; set; }

        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public string? Metadata { get; set; }
    }
}
