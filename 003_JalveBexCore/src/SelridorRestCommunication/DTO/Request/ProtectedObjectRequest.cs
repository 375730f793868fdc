/*
 * Opt-in JSON body describing a protected object: name, type, hidden flag and parent are required,
 * while container id, external id, tags, extra data and last write time are optional.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectRequest
    {
        [JsonProperty(PropertyName = "additionalData")]
        public Dictionary<string, object> AdditionalData { get; set; }

        [JsonProperty(PropertyName = "containerId")]
        public string ContainerId { get; set; }

        [JsonProperty(PropertyName = "externalSourceId")]
        public string ExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "hidden", Required = Required.Always)]
        public bool Hidden { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore drops the key entirely when the value is null, rather than
        /// writing null.
        /// </summary>
        [JsonProperty(PropertyName = "lastWriteTime", NullValueHandling = NullValueHandling.Ignore)]
        public long? LastWriteTime { get; set; }

        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "parent", Required = Required.Always)]
        public NameAndGuidListRecord Parent { get; set; }

        /// <summary>
        /// An IEnumerable is enumerated only when the request is serialized, so a lazy query runs
        /// at that point.
        /// </summary>
        [JsonProperty(PropertyName = "tags")]
        public IEnumerable<NameAndGuidListRecord> Tags { get; set; }

        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public FileType Type { get; set; }
    }
}
