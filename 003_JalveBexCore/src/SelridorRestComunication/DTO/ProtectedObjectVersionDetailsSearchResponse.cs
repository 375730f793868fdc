/*
 * Mirrors ProtectedObjectVersionDetails for search results. Every number and flag is nullable and
 * no key is required, so a partial JSON object still deserializes, and absent fields read as null
 * instead of 0 or false.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class ProtectedObjectVersionDetailsSearchResponse
    {
        [JsonProperty(PropertyName = "androidSize")]
        public long? AndroidSize { get; set; }

        /// <summary>
        /// Required.Default sets no requirement, so a missing key leaves the value null. The other
        /// Default markings behave the same way.
        /// </summary>
        [JsonProperty(PropertyName = "creationDate", Required = Required.Default)]
        public long? CreationDate { get; set; }

        [JsonProperty(PropertyName = "deletionDate", Required = Required.Default)]
        public long? DeletionDate { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "encrypted", Required = Required.Default)]
        public bool? Encrypted { get; set; }

        [JsonProperty(PropertyName = "encryptionKey")]
        public NameAndGuidListRecord EncryptionKey { get; set; }

        [JsonProperty(PropertyName = "fileSize", Required = Required.Default)]
        public long? FileSize { get; set; }

        [JsonProperty(PropertyName = "guid", Required = Required.Default)]
        public string Guid { get; set; }

        [JsonProperty(PropertyName = "hashCode")]
        public string HashCode { get; set; }

        [JsonProperty(PropertyName = "iosSize")]
        public long? IosSize { get; set; }

        [JsonProperty(PropertyName = "iv")]
        public long? Iv { get; set; }

        [JsonProperty(PropertyName = "lastWriteDate", Required = Required.Default)]
        public long? LastWriteDate { get; set; }

        /// <summary>
        /// Unlike the full version type, no NullValueHandling is set here, so a null Metadata is
        /// written out as null.
        /// </summary>
        [JsonProperty(PropertyName = "metadata")]
        public Metadata Metadata { get; set; }

        [JsonProperty(PropertyName = "metadataHashCode")]
        public string MetadataHashCode { get; set; }

        [JsonProperty(PropertyName = "thumbnailGuid")]
        public string ThumbnailGuid { get; set; }

        /// <summary>
        /// No quickXorHash property exists here, so that key in a search result has nothing to map
        /// to.
        /// </summary>
        [JsonProperty(PropertyName = "wpSize")]
        public long? WpSize { get; set; }
    }
}
