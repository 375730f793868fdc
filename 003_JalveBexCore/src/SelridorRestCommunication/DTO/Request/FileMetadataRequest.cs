/*
 * Immutable opt-in JSON body describing a file to the server: external id, name, parent guid,
 * type, optional subtype, last write date, hash and metadata, all set once through the
 * constructor. Only Metadata has a setter and can be replaced afterwards.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class FileMetadataRequest
    {
        public FileMetadataRequest(string externalSourceId, string name, string parentGuid, FileType type, string subType, long? lastWriteDate, string quickXorHash = null, IMetadata metadata = null)
        {
            ExternalSourceId = externalSourceId;
            Name = name;
            ParentGuid = parentGuid;
            Type = type;
            SubType = subType;
            LastWriteDate = lastWriteDate;
            QuickXorHash = quickXorHash;
            Metadata = metadata;
        }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string ExternalSourceId { get; }

        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string Name { get; }

        [JsonProperty(PropertyName = "parentGuid", Required = Required.Always)]
        public string ParentGuid { get; }

        /// <summary>
        /// No StringEnumConverter here, so how FileType is written depends on the serializer
        /// settings in use.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public FileType Type { get; }

        [JsonProperty(PropertyName = "subType")]
        public string SubType { get; }

        /// <summary>
        /// Required.Always on a nullable type: a null passed to the constructor makes serialization
        /// throw, because Newtonsoft will not write null for a required property.
        /// </summary>
        [JsonProperty(PropertyName = "lastWriteDate", Required = Required.Always)]
        public long? LastWriteDate { get; }

        [JsonProperty(PropertyName = "metadata")]
        public IMetadata Metadata { get; set; }

        [JsonProperty(PropertyName = "quickXorHash")]
        public string QuickXorHash { get; }
    }
}
