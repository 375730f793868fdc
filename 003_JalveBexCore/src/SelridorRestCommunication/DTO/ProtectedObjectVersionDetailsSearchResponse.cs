/*
 * Mirrors the version fields of a search result, with every numeric and boolean field nullable and
 * nothing required, so partial search payloads deserialize without errors and absent values stay
 * null rather than zero. It lacks the opt-in attribute, so all public properties take part in
 * JSON; all of them carry attributes here anyway. Unlike the full version type, it has no quick
 * XOR hash, verification status or storage provider reference.
 */
using System;
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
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
        public string DisplayName { get; set; }
        /// <summary>
        /// Null means the result did not say whether the version is encrypted.
        /// </summary>
        [JsonProperty(PropertyName = "encrypted")]
        public bool? Encrypted { get; set; }
        [JsonProperty(PropertyName = "encryptionKey")]
        public NameAndGuidListRecord EncryptionKey { get; set; }
        [JsonProperty(PropertyName = "fileSize")]
        public long? FileSize { get; set; }
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "hashCode")]
        public string HashCode { get; set; }
        [JsonProperty(PropertyName = "iosSize")]
        public long? IosSize { get; set; }
        [JsonProperty(PropertyName = "iv")]
        public long? Iv { get; set; }
        [JsonProperty(PropertyName = "lastWriteDate")]
        public long? LastWriteDate { get; set; }
        [JsonProperty(PropertyName = "metadata")]
        public Metadata Metadata { get; set; }
        [JsonProperty(PropertyName = "metadataHashCode")]
        public string MetadataHashCode { get; set; }
        [JsonProperty(PropertyName = "thumbnailGuid")]
        public string ThumbnailGuid { get; set; }
        [JsonProperty(PropertyName = "wpSize")]
        public long? WpSize { get; set; }
    }
}
