/*
 * Builds a partial update for a protected object. Every property is marked
 * NullValueHandling.Ignore, so a property left null is omitted from the JSON and only the fields a
 * caller sets are sent.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectsPatchRequest
    {
        /// <summary>
        /// Deleted and Hidden are nullable bools, so null means "not sent", which is distinct from
        /// sending false.
        /// </summary>
        [JsonProperty(PropertyName = "deleted", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Deleted { get; set; }

        [JsonProperty(PropertyName = "externalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string? ExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "newExternalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string? NewExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "hidden", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Hidden { get; set; }

        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string? Name { get; set; }

        /// <summary>
        /// Parent is a plain string here, unlike the name-and-guid record used for parent in
        /// RenameRequest and ProtectedObjectRequest.
        /// </summary>
        [JsonProperty(PropertyName = "parent", NullValueHandling = NullValueHandling.Ignore)]
        public string? Parent { get; set; }

        [JsonProperty(PropertyName = "lastWriteTime", NullValueHandling = NullValueHandling.Ignore)]
        public long? LastWriteTime { get; set; }

        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public string? Metadata { get; set; }

        /// <summary>
        /// Tags starts as an empty list, not null, so Ignore does not drop it: every patch sends
        /// "tags": [] unless the caller sets Tags to null.
        /// </summary>
        [JsonProperty(PropertyName = "tags", NullValueHandling = NullValueHandling.Ignore)]
        public List<NameAndGuidListRecord> Tags { get; set; } = [];
    }
}
