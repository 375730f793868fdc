/*
 * Represents a file or folder entry from JSON. Its unix-second timestamps convert to UTC DateTime
 * values. A derived ElementType can treat some empty dot-named files as directories.
 * ToProtectedObjectDetails uses that derived type and a guid fallback to build the
 * protected-object form.
 */
using System;
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class Element
    {
        [JsonProperty(PropertyName = "creationTime")]
        public long? CreationTime { get; set; }

        [JsonProperty(PropertyName = "deleted")]
        public bool Deleted { get; set; }

        /// <summary>
        /// This property has no JsonProperty attribute, so Newtonsoft.Json reads and writes it
        /// under its own name, DiskPath.
        /// </summary>
        public string DiskPath { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public virtual string DisplayName { get; set; }

        [JsonProperty(PropertyName = "elementSize")]
        public long ElementSize { get; set; }

        /// <summary>
        /// Gets the work element type.
        /// </summary>
        public FileType ElementType
        {

            get
            {
                // Only a FILE whose Name starts with a dot and whose size is 0 is re-examined, and
                // Name must be non-null when Rel is FILE.
                if ((Rel == FileType.FILE) && Name.StartsWith(".") && ElementSize == 0)
                {
                    // For example, ".cfg" with size 0 and an empty HashCode comes back as
                    // DIRECTORY. With any hash other than this fixed value, it stays FILE.
                    if (!String.IsNullOrEmpty(HashCode) && (!HashCode.Equals("d41d8cd98f00b204e9800998ecf8427e", StringComparison.OrdinalIgnoreCase)))
                    {
                        return Rel;
                    }

                    return FileType.DIRECTORY;
                }

                return Rel;
            }


        }

        [JsonProperty(PropertyName = "externalSourceId")]
        public string ExternalSourceId { get; set; }

        /// <summary>
        /// FullName is built from Name and FullPath from DisplayName, joined to Path with "/". Both
        /// are skipped in JSON.
        /// </summary>
        [JsonIgnore]
        public string FullName => Path + "/" + Name;

        [JsonIgnore]
        public string FullPath => Path + "/" + DisplayName;

        /// <summary>
        /// Guid is read from "fileId", while VersionGuid below is read from "guid".
        /// </summary>
        [JsonProperty(PropertyName = "fileId")]
        public string Guid { get; set; }

        [JsonProperty(PropertyName = "hashCode")]
        public string HashCode { get; set; }

        [JsonProperty(PropertyName = "lastWriteTime")]
        public virtual long? LastWriteTime { get; set; }

        [JsonProperty(PropertyName = "metadata")]
        public Metadata Metadata { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "directory")]
        public virtual string Path { get; set; }

        [JsonProperty(PropertyName = "quickXorHash")]
        public string QuickXorHash { get; set; }

        [JsonProperty(PropertyName = "rel")]
        public FileType Rel { get; set; }

        [JsonProperty(PropertyName = "sentReceivedTime")]
        public long? SentReceivedTime { get; set; }

        [JsonProperty(PropertyName = "sha1HashCode")]
        public string Sha1HashCode { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the version file database identifier.
        /// </summary>
        [JsonProperty(PropertyName = "guid")]
        public string VersionGuid { get; set; }

        public DateTime GetCreationTime()
        {
            // A null CreationTime becomes 0, which gives 1970-01-01 00:00 UTC. The two methods
            // below behave the same way.
            return DateTimeOffset.FromUnixTimeSeconds(CreationTime.GetValueOrDefault()).UtcDateTime;
        }

        public DateTime GetLastWriteTime()
        {
            return DateTimeOffset.FromUnixTimeSeconds(LastWriteTime.GetValueOrDefault()).UtcDateTime;
        }

        public DateTime GetSentReceivedTime()
        {
            return DateTimeOffset.FromUnixTimeSeconds(SentReceivedTime.GetValueOrDefault()).UtcDateTime;
        }

        public ProtectedObjectDetails ToProtectedObjectDetails(NameAndGuidListRecord parent = null)
        {
            // Guid falls back to VersionGuid when fileId is absent. Name takes DisplayName, not
            // Name. Type takes the derived ElementType rather than Rel.
            var protectedObjectDetails = new ProtectedObjectDetails
            {
                Deleted = Deleted,
                Path = Path,
                ExternalSourceId = ExternalSourceId,
                Guid = Guid ?? VersionGuid,
                Name = DisplayName,
                Parent = parent,
                SentReceivedTime = SentReceivedTime,
                Type = ElementType
            };

            return protectedObjectDetails;
        }
    }
}
