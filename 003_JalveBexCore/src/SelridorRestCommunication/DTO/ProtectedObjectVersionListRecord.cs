/*
 * Describes one version entry in an object's version list. Only creationDate, deletionDate, guid,
 * lastWriteDate, quickXorHash and spConfig are read from or written to JSON; the remaining
 * properties are ignored by the serializer and hold local data such as name, path and source ids.
 * The second constructor fills a record from a protected object and its last version.
 */
using System;
using System.Xml.Serialization;
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionListRecord
    {
        public ProtectedObjectVersionListRecord()
        {
        }

        /// <summary>
        /// Requires a non-null LastVersion, which it dereferences. Guid takes the version's guid
        /// while ParentGuid takes the object's own guid, and Size, Directory, DriveId and
        /// DifferentNameRestored stay at their defaults.
        /// </summary>
        public ProtectedObjectVersionListRecord(ProtectedObjectDetails protectedObjectDetails)
        {
            ParentGuid = protectedObjectDetails.Guid;
            ProtectedObjectDeleted = protectedObjectDetails.Deleted;
            CreationDate = protectedObjectDetails.LastVersion.CreationDate;
            // DeletionDate is a plain long on the version, so a zero there becomes 0 here, not
            // null.
            DeletionDate = protectedObjectDetails.LastVersion.DeletionDate;
            // Name is read through the object's getter, so any %2F has already become a slash.
            Name = protectedObjectDetails.Name;
            Guid = protectedObjectDetails.LastVersion.Guid;
            LastWriteDate = protectedObjectDetails.LastVersion.LastWriteDate;
            Metadata = protectedObjectDetails.LastVersion.Metadata;
            QuickXorHash = protectedObjectDetails.LastVersion.QuickXorHash;
            ExternalSourceId = protectedObjectDetails.ExternalSourceId;
            NewExternalSourceId = protectedObjectDetails.NewExternalSourceId;
            Path = protectedObjectDetails.Path;
            StorageProviderConfig = protectedObjectDetails.LastVersion.StorageProviderConfig;
        }

        /// <summary>
        /// Required: a JSON entry without creationDate fails to deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "creationDate", Required = Required.Always)]
        public long CreationDate { get; set; }
        [JsonProperty(PropertyName = "deletionDate")]
        public long? DeletionDate { get; set; }
        [JsonIgnore]
        public ProtectedObjectDetails Directory { get; set; }
        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "lastWriteDate")]
        public long? LastWriteDate { get; set; }
        [JsonIgnore]
        public Metadata Metadata { get; set; }
        [JsonIgnore]
        public string Name { get; set; }
        [JsonIgnore]
        public long Size { get; set; }
        [JsonIgnore]
        public bool ProtectedObjectDeleted { get; set; }
        [JsonIgnore]
        public string ExternalSourceId { get; set; }
        [JsonIgnore]
        public string NewExternalSourceId { get; set; }
        [JsonProperty(PropertyName = "quickXorHash")]
        public string QuickXorHash { get; set; }
        [JsonIgnore]
        public string DifferentNameRestored { get; set; }
        [JsonIgnore]
        public string DriveId { get; set; }
        [JsonIgnore]
        public string ParentGuid { get; set; }
        [JsonIgnore]
        public string Path { get; set; }
        [JsonProperty("spConfig")] public NameAndGuidListRecord StorageProviderConfig { get; set; }
    }
}
