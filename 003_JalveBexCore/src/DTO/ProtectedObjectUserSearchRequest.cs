/*
 * Search filter for protected objects, written as JSON. Only properties marked with JsonProperty
 * are serialized, under the names given. Every filter is nullable, so a caller fills in just the
 * criteria it needs, such as a parent record, a point in time or a list of file types.
 */
using System.Collections.Generic;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectUserSearchRequest
    {
        [JsonProperty(PropertyName = "deleted")]
        public bool? Deleted { get; set; }

        [JsonProperty(PropertyName = "directory")]
        public string? Directory { get; set; }

        [JsonProperty(PropertyName = "externalSourceIds")]
        public IEnumerable<string>? ExternalSourceIds { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        [JsonProperty(PropertyName = "parent")]
        public NameAndGuidListRecord? Parent { get; set; }

        [JsonProperty(PropertyName = "pointInTime")]
        public long? PointInTime { get; set; }

        [JsonProperty(PropertyName = "recursive")]
        public bool? Recursive { get; set; }

        [JsonProperty(PropertyName = "types")]
        public List<FileType>? Types { get; set; }
    }
}
