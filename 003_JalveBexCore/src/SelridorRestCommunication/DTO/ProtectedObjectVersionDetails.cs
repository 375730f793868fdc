/*
 * Maps one stored version of a protected object from JSON: dates, size, hash values, encryption
 * details, platform sizes, metadata and a storage provider reference. Opt-in serialization limits
 * JSON to the attributed properties; creationDate, encrypted, fileSize and guid must be present
 * and non-null, while other missing numbers stay zero. ToElement and the version list record read
 * their size, hash, dates and ids from an instance of this type.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionDetails
    {
        [JsonProperty(PropertyName = "androidSize")]
        public long AndroidSize { get; set; }
        [JsonProperty(PropertyName = "creationDate", Required = Required.Always)]
        public long CreationDate { get; set; }
        [JsonProperty(PropertyName = "deletionDate")]
        public long DeletionDate { get; set; }
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }
        [JsonProperty(PropertyName = "encrypted", Required = Required.Always)]
        public bool Encrypted { get; set; }
        [JsonProperty(PropertyName = "encryptionKey")]
        public NameAndGuidListRecord EncryptionKey { get; set; }
        [JsonProperty(PropertyName = "fileSize", Required = Required.Always)]
        public long FileSize { get; set; }
        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "hashCode")]
        public string HashCode { get; set; }
        [JsonProperty(PropertyName = "iosSize")]
        public long IosSize { get; set; }
        [JsonProperty(PropertyName = "iv")]
        public long Iv { get; set; }
        [JsonProperty(PropertyName = "lastWriteDate")]
        public long LastWriteDate { get; set; }
        /// <summary>
        /// NullValueHandling.Ignore skips a null metadata value both when writing and when reading,
        /// so a null in the JSON leaves the property untouched.
        /// </summary>
        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public Metadata Metadata { get; set; }
        [JsonProperty(PropertyName = "metadataHashCode")]
        public string MetadataHashCode { get; set; }
        [JsonProperty(PropertyName = "thumbnailGuid")]
        public string ThumbnailGuid { get; set; }
        [JsonProperty(PropertyName = "wpSize")]
        public long WpSize { get; set; }
        [JsonProperty(PropertyName = "quickXorHash")]
        public string QuickXorHash { get; set; }
        [JsonProperty(PropertyName = "verificationStatus")]
        public VerificationStatus VerificationStatus { get; set; }
        /// <summary>
        /// Serialized under spConfig and copied unchanged into a version list record.
        /// </summary>
        [JsonProperty("spConfig")] public NameAndGuidListRecord StorageProviderConfig { get; set; }
    }
}
