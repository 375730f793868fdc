/*
 * Stored file or directory entry read from and written to JSON, with helpers that turn its
 * Unix-second timestamps into UTC DateTime values, build full paths and convert it into
 * ProtectedObjectDetails. Some JSON names differ from the property names: Guid comes from "fileId"
 * and VersionGuid from "guid".
 */
using System;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using static System.String;

#nullable enable

namespace JalveBex.Core.Selridor.DTO
{
    public class Element
    {
        [JsonProperty(PropertyName = "creationTime")]
        public long? CreationTime { get; set; }

        /// <summary>
        /// A missing CreationTime counts as 0 seconds, so the result is the Unix epoch in UTC.
        /// </summary>
        public DateTime GetCreationTime()
        {
            return DateTimeOffset.FromUnixTimeSeconds(CreationTime ?? 0).UtcDateTime;
        }

        /// <summary>
        /// Converts LastWriteTime the same way, and also falls back to the epoch when it is null.
        /// </summary>
        public DateTime GetLastWriteTime()
        {
            return DateTimeOffset.FromUnixTimeSeconds(LastWriteTime ?? 0).UtcDateTime;
        }

        [JsonProperty(PropertyName = "deleted")]
        public bool Deleted { get; set; }

        public string? DiskPath { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public virtual string? DisplayName { get; set; }

        [JsonProperty(PropertyName = "elementSize")]
        public long ElementSize { get; set; }

        /// <summary>
        /// Reports DIRECTORY for a FILE whose name starts with a dot, whose size is 0 and whose
        /// hash is empty or equals the fixed digest (ignoring case); any other element keeps its
        /// Rel value.
        /// </summary>
        public FileType ElementType => Rel == FileType.FILE && Name.StartsWith(".") && ElementSize == 0 && (IsNullOrEmpty(HashCode) || HashCode.Equals("d41d8cd98f00b204e9800998ecf8427e", StringComparison.OrdinalIgnoreCase)) ? FileType.DIRECTORY : Rel;

        [JsonProperty(PropertyName = "externalSourceId")]
        public string? ExternalSourceId { get; set; }

        /// <summary>
        /// Built from Path and the stored Name, while FullPath below uses DisplayName, so the two
        /// can differ.
        /// </summary>
        [JsonIgnore]
        public string FullName => Path + "/" + Name;

        [JsonIgnore]
        public string FullPath => Path + "/" + DisplayName;

        [JsonProperty(PropertyName = "fileId")]
        public string? Guid { get; set; }

        [JsonProperty(PropertyName = "hashCode")]
        public string? HashCode { get; set; }

        [JsonProperty(PropertyName = "lastWriteTime")]
        public virtual long? LastWriteTime { get; set; }

        [JsonProperty(PropertyName = "metadata")]
        public Metadata? Metadata { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        [JsonProperty(PropertyName = "directory")]
        public virtual string? Path { get; set; }

        [JsonProperty(PropertyName = "quickXorHash")]
        public string? QuickXorHash { get; set; }

        [JsonProperty(PropertyName = "rel")]
        public FileType Rel { get; set; }

        [JsonProperty(PropertyName = "sha1HashCode")]
        public string? Sha1HashCode { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string? Url { get; set; }

        [JsonProperty(PropertyName = "guid")]
        public string? VersionGuid { get; set; }

        public ProtectedObjectDetails ToProtectedObjectDetails(NameAndGuidListRecord? parent = null)
        {
            // Guid falls back to VersionGuid when it is null. The details take DisplayName as the
            // name, and ElementType rather than Rel as the type.
            return new ProtectedObjectDetails
            {
                Deleted = Deleted,
                Path = Path,
                ExternalSourceId = ExternalSourceId,
                Guid = Guid ?? VersionGuid,
                Name = DisplayName,
                Parent = parent,
                Type = ElementType
            };
        }
    }
}
