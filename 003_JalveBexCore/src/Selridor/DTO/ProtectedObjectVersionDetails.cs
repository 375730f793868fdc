/*
 * Holds the JSON shape of one stored version of a protected object, read and written with
 * Newtonsoft.Json in opt-in mode, so only members tagged with JsonProperty go to or come from
 * JSON. ProtectedObjectDetails holds one as LastVersion, and ProtectedObjectVersionListRecord
 * copies its fields when it is built.
 */
using System;
using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Selridor.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionDetails
    {
        /// <summary>
        /// Required.Always makes deserialization throw when creationDate is missing.
        /// </summary>
        [JsonProperty("creationDate", Required = Required.Always)]
        public long CreationDate { get; set; }

        /// <summary>
        /// An absent deletionDate or lastWriteDate deserializes as 0, because the fields are
        /// non-nullable longs.
        /// </summary>
        [JsonProperty("deletionDate", Required = Required.Default)]
        public long DeletionDate { get; set; }

        [JsonProperty("displayName")]
        public string? DisplayName { get; set; }

        [JsonProperty("fileSize", Required = Required.Always)]
        public long FileSize { get; set; }

        [JsonProperty("guid", Required = Required.Always)]
        public required string Guid { get; set; }

        [JsonProperty("lastWriteDate", Required = Required.Default)]
        public long LastWriteDate { get; set; }
        
        /// <summary>
        /// A null Metadata is left out when serializing.
        /// </summary>
        [JsonProperty("metadata", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public Metadata? Metadata { get; set; }

        [JsonProperty("quickXorHash")]
        public string QuickXorHash { get; set; }

        /// <summary>
        /// Only used for archiving recovery
        /// </summary>
        [JsonProperty("verificationStatus")]
        public VerificationStatus? VerificationStatus { get; set; }

        /// <summary>
        /// Has no JsonProperty, so opt-in serialization never reads it from or writes it to JSON.
        /// </summary>
        public int? CloudVersion { get; set; }
    }
}
