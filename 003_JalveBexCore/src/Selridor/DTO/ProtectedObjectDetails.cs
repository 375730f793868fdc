using System;
using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    /// Opt-in serialization: only members marked with JsonProperty travel, so a new property stays
    /// local until it is attributed.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectDetails
    {
        /// <summary>
        /// Required.Always makes deserialization throw when "deleted" is absent, unlike the Default
        /// members below.
        /// </summary>
        [JsonProperty("deleted", Required = Required.Always)]
        public bool Deleted { get; set; }

        /// <summary>
        /// External source id for different vendors. Eg "driveId+itemId" for OneDrive
        /// </summary>
        [JsonProperty("externalSourceId", Required = Required.Default)]
        public required string ExternalSourceId { get; set; }

        /// <summary>
        /// When the external sourced id needs an update, you can set this. Eg OneDrive where there is driveId + itemId and one of those change
        /// </summary>
        [JsonProperty("newExternalSourceId", Required = Required.Default)]
        public string NewExternalSourceId { get; set; }

        [JsonProperty("guid", Required = Required.Always)]
        public required string Guid { get; set; }

        /// <summary>
        /// Required.Default lets "lastVersion" be missing, yet the version list record constructor
        /// reads it without a null check.
        /// </summary>
        [JsonProperty("lastVersion", Required = Required.Default)]
        public required ProtectedObjectVersionDetails LastVersion { get; set; }

        [JsonProperty("name", Required = Required.Always)]
        public required string Name
        {
            // Every read turns "%2F" back into "/", so a name read and written back no longer
            // holds the encoded form; "a%2Fb" reads as "a/b".
            get => _name.Replace("%2F", "/");
            set => _name = value;
        }
        /// <summary>
        /// Starts empty so the getter never calls Replace on null unless null is assigned
        /// explicitly.
        /// </summary>
        private string _name = string.Empty;

        [JsonProperty("parent", Required = Required.Default)]
        public required string ParentGuid { get; set; }

        /// <summary>
        /// Serialized as "directory" although the property is named Path.
        /// </summary>
        [JsonProperty("directory")]
        public string Path { get; set; }

        [JsonProperty("type", Required = Required.Always)]
        public ProtectedObjectType Type { get; set; }

        /// <summary>
        /// The change a backup could not make to this container in the run (local only).
        /// </summary>
        public JalveBex.Core.Office365.Enums.Office365ChangeType? PendingOperation { get; set; }

        /// <summary>
        /// The metadata of its last version read as a message's (local only); null without metadata.
        /// </summary>
        public JalveBex.Core.Office365.DTO.SelridorRest.EmailMetadata EmailMetadata =>
            LastVersion?.Metadata?.Value is { } metadata
                ? JsonConvert.DeserializeObject<JalveBex.Core.Office365.DTO.SelridorRest.EmailMetadata>(metadata)
                : null;


    }

    /// <summary>
    /// The extra Directory member has no JsonProperty and the base opts in, so it is never
    /// serialized.
    /// </summary>
    public class ProtectedObjectDetailsWithDirectory : ProtectedObjectDetails
    {
        public string Directory { get; set; }
    }
}
