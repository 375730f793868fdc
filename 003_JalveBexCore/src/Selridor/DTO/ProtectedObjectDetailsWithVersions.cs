using System;
using System.Collections.Generic;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    /// Opt-in: only attributed members are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectDetailsWithVersions
    {
        /// <summary>
        /// The only member whose absence makes deserialization throw.
        /// </summary>
        [JsonProperty("guid", Required = Required.Always)]
        public required string Guid { get; set; }

        [JsonProperty("type")]
        public ProtectedObjectType Type { get; set; }

        [JsonProperty("hidden")]
        public bool Hidden { get; set; }

        [JsonProperty("deleted")]
        public bool Deleted { get; set; }

        [JsonProperty("directory")]
        public string? Path { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string? DisplayName { get; set; }

        /// <summary>
        /// Parent arrives as a name and guid record here, while ProtectedObjectDetails carries only
        /// the parent guid string.
        /// </summary>
        [JsonProperty("parent")]
        public NameAndGuidListRecord? Parent { get; set; }

        /// <summary>
        /// External source id for different vendors. Eg "driveId+itemId" for OneDrive
        /// </summary>
        [JsonProperty("externalSourceId", Required = Required.Default)]
        public required string ExternalSourceId { get; set; }

        /// <summary>
        /// When the external sourced id needs an update, you can set this. Eg OneDrive where there is driveId + itemId and one of those change
        /// </summary>
        [JsonProperty("newExternalSourceId", Required = Required.Default)]
        public string NewExternalSourceId { get; set; }

        [JsonProperty("lastVersionGuid")]
        public string? LastVersionGuid { get; set; }

        [JsonProperty("versions")]
        public List<ProtectedObjectVersionDetails> Versions { get; set; } = new();
    }
}
