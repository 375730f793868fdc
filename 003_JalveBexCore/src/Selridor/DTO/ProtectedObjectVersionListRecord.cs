/*
 * Flattens one version of a protected object into a single record, built from a
 * ProtectedObjectDetails and its LastVersion. With opt-in serialization, only the creation and
 * deletion dates, the version guid, the last-write date and the hash go to JSON. The owning
 * object's guid, name, path, size and external ids, and an optional directory object, stay in
 * memory only.
 */
using System;
using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Selridor.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionListRecord
    {
        public ProtectedObjectVersionListRecord(ProtectedObjectDetails protectedObjectDetails, ProtectedObjectDetails directory = null)
        {
            // ParentGuid takes the protected object's guid, while Guid further down takes the
            // version's guid, so the record points from a version back to its object.
            ParentGuid = protectedObjectDetails.Guid;
            ProtectedObjectDeleted = protectedObjectDetails.Deleted;
            // LastVersion must not be null, because every version field is read through it and a
            // null throws here.
            CreationDate = protectedObjectDetails.LastVersion.CreationDate;
            // A version DeletionDate of 0 is copied as 0, not as null, even though this property
            // is nullable.
            DeletionDate = protectedObjectDetails.LastVersion.DeletionDate;
            Name = protectedObjectDetails.Name;
            Guid = protectedObjectDetails.LastVersion.Guid;
            LastWriteDate = protectedObjectDetails.LastVersion.LastWriteDate;
            Metadata = protectedObjectDetails.LastVersion.Metadata;
            QuickXorHash = protectedObjectDetails.LastVersion.QuickXorHash;
            ExternalSourceId = protectedObjectDetails.ExternalSourceId;
            NewExternalSourceId = protectedObjectDetails.NewExternalSourceId;
            Path = protectedObjectDetails.Path;
            Size = protectedObjectDetails.LastVersion.FileSize;
            // Directory is the optional second argument and stays null when it is not passed.
            Directory = directory;
            ForceCreate = false;
            CloudVersion = protectedObjectDetails.LastVersion.CloudVersion;
    }

        [JsonProperty("creationDate", Required = Required.Always)]
        public long CreationDate { get; set; }

        [JsonProperty("deletionDate", Required = Required.Default)]
        public long? DeletionDate { get; set; }

        [JsonIgnore]
        public ProtectedObjectDetails Directory { get; set; }

        [JsonProperty("guid", Required = Required.Always)]
        public string Guid { get; set; }

        [JsonProperty("lastWriteDate", Required = Required.Default)]
        public long? LastWriteDate { get; set; }

        [JsonIgnore]
        public Metadata? Metadata { get; set; }

        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public long Size { get; set; }

        [JsonIgnore]
        public bool ProtectedObjectDeleted { get; set; }

        /// <summary>
        /// External source id for different vendors. Eg "driveId+itemId" for OneDrive
        /// </summary>
        [JsonIgnore]
        public string ExternalSourceId { get; set; }

        /// <summary>
        /// When the external sourced id needs an update, you can set this. Eg OneDrive where there is driveId + itemId and one of those change
        /// </summary>
        [JsonIgnore]
        public string NewExternalSourceId { get; set; }

        [JsonProperty("quickXorHash")]
        public string QuickXorHash { get; set; }

        /// <summary>
        /// The constructor does not set DifferentNameRestored or DriveId, so they start as null.
        /// </summary>
        [JsonIgnore]
        public string DifferentNameRestored { get; set; }

        [JsonIgnore]
        public string DriveId { get; set; }

        [JsonIgnore]
        public string ParentGuid { get; set; }

        [JsonIgnore]
        public string Path { get; set; }

        /// <summary>
        /// Used when it restores a none existing version , then we need to create a nnew one
        /// </summary>
        [JsonIgnore]
        public bool ForceCreate { get; set; }

        /// <summary>
        /// Has no JsonProperty, so it is left out of JSON like the ignored members.
        /// </summary>
        public int? CloudVersion {get; set;}
    }
}
