using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API. The purpose is for the
    ///     <u>JALVEBEX</u> to be able to instruct Selridor to create new
    ///     <see cref="T:JalveBex.Core.DTO.ProtectedObjectListRecord" />'s.
    /// </summary>
    /// <seealso cref="ProtectedObjectRequest" />
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class FileMetadataRequest
    {
        /// <summary>
        /// Only parentGuid is validated; the other required fields may be null here and fail later
        /// at serialization.
        /// </summary>
        public FileMetadataRequest(string? externalSourceId, string? name, string? parentGuid,
            ProtectedObjectType type, string? subType, long? lastWriteDate, string? quickXorHash = null,
            IMetadata? metadata = null, long? size = null, CloudVersion? cloudVersion = null)
        {
            // Rejects both null and empty, so a file is never created without a parent.
            if (string.IsNullOrEmpty(parentGuid)) throw new ArgumentException("cannot be null or empty", "ParentGuid");
            ExternalSourceId = externalSourceId;
            Name = name;
            ParentGuid = parentGuid;
            Type = type;
            SubType = subType;
            LastWriteDate = lastWriteDate;
            QuickXorHash = quickXorHash;
            Metadata = metadata;
            Size = size;
            CloudVersion = cloudVersion;
        }

        /// <summary>
        /// Several properties are Required.Always yet nullable; serialization throws if any of them
        /// is null.
        /// </summary>
        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string? ExternalSourceId { get; }

        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string? Name { get; }

        /// <summary>
        ///     The <see cref="T:JalveBex.Core.DTO.ProtectedObjectListRecord.Guid" /> where the File exists within the
        ///     File System.
        /// </summary>
        [JsonProperty(PropertyName = "parentGuid", Required = Required.Always)]
        public string? ParentGuid { get; }

        /// <summary>
        /// No string enum converter, so the type is written as its numeric value.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public ProtectedObjectType Type { get; }

        [JsonProperty(PropertyName = "subType")]
        public string? SubType { get; }

        [JsonProperty(PropertyName = "lastWriteDate", Required = Required.Always)]
        public long? LastWriteDate { get; }

        /// <summary>
        /// Declared as the interface, so the runtime type's properties are what get written.
        /// </summary>
        [JsonProperty(PropertyName = "metadata")]
        public IMetadata? Metadata { get; set; }

        [JsonProperty(PropertyName = "quickXorHash")]
        public string? QuickXorHash { get; }
        
        [JsonProperty(PropertyName = "size")]
        public long? Size { get; }

        /// <summary>
        /// Which metadata form the version is kept in; not sent (local only).
        /// </summary>
        public CloudVersion? CloudVersion { get; }
    }
}
