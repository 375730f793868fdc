/*
 * Lists one version of a protected object. The JSON part carries the creation, deletion and
 * last-write dates, the guid and QuickXorHash, while the JsonIgnore properties such as Name, Size,
 * Directory and DriveId live only in memory. The second constructor flattens a
 * ProtectedObjectDetails and its LastVersion into one record.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using static JalveBex.Core.Office365.ViewModel.Office365ActivityViewModels;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionListRecord
    {
        /// <summary>
        /// Serves deserialization; the ignored properties then stay at their default values.
        /// </summary>
        public ProtectedObjectVersionListRecord()
        {
        }

        /// <summary>
        /// Dereferences LastVersion, so the source must have one. The version guid becomes Guid,
        /// the object's guid becomes ParentGuid, and Name receives the decoded name. Size,
        /// Directory, DriveId and DifferentNameRestored are not set here.
        /// </summary>
        public ProtectedObjectVersionListRecord(ProtectedObjectDetails protectedObjectDetails)
        {
            ParentGuid = protectedObjectDetails.Guid;
            ProtectedObjectDeleted = protectedObjectDetails.Deleted;
            CreationDate = protectedObjectDetails.LastVersion.CreationDate;
            // The source value is a plain long, so DeletionDate is never null on this path; a
            // missing deletion date arrives as 0.
            DeletionDate = protectedObjectDetails.LastVersion.DeletionDate;
            Name = protectedObjectDetails.Name;
            Guid = protectedObjectDetails.LastVersion.Guid;
            LastWriteDate = protectedObjectDetails.LastVersion.LastWriteDate;
            Metadata = protectedObjectDetails.LastVersion.Metadata;
            QuickXorHash = protectedObjectDetails.LastVersion.QuickXorHash;
            ExternalSourceId = protectedObjectDetails.ExternalSourceId;
            NewExternalSourceId = protectedObjectDetails.NewExternalSourceId;
        }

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
    }
}
