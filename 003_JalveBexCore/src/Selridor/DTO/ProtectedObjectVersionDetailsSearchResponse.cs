/*
 * Describes one version of a protected object, as returned by a version-details search and read
 * from JSON by the names given. Every property is nullable and none is marked Required, so any key
 * missing from the response leaves null instead of failing. Sizes, dates, hashes, the thumbnail
 * guid, metadata and encryption details are kept exactly as received, with no unit or time
 * conversion in this class.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO
{
    public class ProtectedObjectVersionDetailsSearchResponse
    {
        [JsonProperty(PropertyName = "androidSize")]
        public long? AndroidSize { get; set; }

        [JsonProperty(PropertyName = "creationDate")]
        public long? CreationDate { get; set; }

        [JsonProperty(PropertyName = "deletionDate")]
        public long? DeletionDate { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public string? DisplayName { get; set; }

        [JsonProperty(PropertyName = "encrypted")]
        public bool? Encrypted { get; set; }

        [JsonProperty(PropertyName = "encryptionKey")]
        public NameAndGuidListRecord? EncryptionKey { get; set; }

        [JsonProperty(PropertyName = "fileSize")]
        public long? FileSize { get; set; }

        [JsonProperty(PropertyName = "guid")]
        public string? Guid { get; set; }

        [JsonProperty(PropertyName = "hashCode")]
        public string? HashCode { get; set; }

        [JsonProperty(PropertyName = "iosSize")]
        public long? IosSize { get; set; }

        [JsonProperty(PropertyName = "iv")]
        public long? Iv { get; set; }

        [JsonProperty(PropertyName = "lastWriteDate")]
        public long? LastWriteDate { get; set; }

        [JsonProperty(PropertyName = "metadata")]
        public Metadata? Metadata { get; set; }

        [JsonProperty(PropertyName = "metadataHashCode")]
        public string? MetadataHashCode { get; set; }

        [JsonProperty(PropertyName = "thumbnailGuid")]
        public string? ThumbnailGuid { get; set; }

        [JsonProperty(PropertyName = "wpSize")]
        public long? WpSize { get; set; }
    }
}
