/*
 * Describes one version of a protected object in JSON, with its dates, sizes, encryption data and
 * hashes. Because serialization is OptIn, only the properties marked JsonProperty take part.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionDetails
    {
        [JsonProperty(PropertyName = "androidSize")]
        public long AndroidSize { get; set; }

        /// <summary>
        /// Json.NET rejects input without this key. The fileSize, guid and encrypted keys are
        /// required in the same way, while absent optional numbers stay 0.
        /// </summary>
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

        /// <summary>
        /// ProtectedObjectDetails.ToElement divides this value and CreationDate by 1000 to get
        /// seconds, so both are treated as milliseconds.
        /// </summary>
        [JsonProperty(PropertyName = "lastWriteDate")]
        public long LastWriteDate { get; set; }

        /// <summary>
        /// A null Metadata is left out when writing JSON instead of being sent as null.
        /// </summary>
        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public Metadata Metadata { get; set; }

        [JsonProperty(PropertyName = "metadataHashCode")]
        public string MetadataHashCode { get; set; }

        [JsonProperty(PropertyName = "thumbnailGuid")]
        public string ThumbnailGuid { get; set; }

        [JsonProperty(PropertyName = "wpSize")]
        public long WpSize { get; set; }

        /// <summary>
        /// The ProtectedObjectVersionListRecord constructor copies this value, along with the other
        /// last-version fields.
        /// </summary>
        [JsonProperty(PropertyName = "quickXorHash")]
        public string QuickXorHash { get; set; }
    }
}
