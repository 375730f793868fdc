using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API. The purpose is for the
    ///     <u>JALVEBEX</u> to be able to instruct Selridor to create new
    ///     <see cref="T:JalveBex.Core.DTO.ProtectedObjectListRecord" />'s.
    /// </summary>
    /// <seealso cref="T:JalveBex.Core.DTO.ProtectedObject" />
    /// <seealso cref="T:JalveBex.Core.DTO.ProtectedObjectListRecord" />
    /// <seealso cref="T:JalveBex.Core.DTO.ProtectedObjectVersion" />
    /// <seealso cref="T:JalveBex.Core.DTO.ProtectedObjectVersionListRecord" />
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectRequest
    {
        /// <summary>
        ///     Supported for databases where the ProtectedObject.Type is <see cref="F:JalveBex.Core.Cloud.Models.ProtectedObjectType.SqlInstance" />.
        ///     <p />
        ///     For character delimited strings to define versions, databases and streams, refer to
        ///     <see cref="M:JalveBex.Core.DTO.ProtectedObject.CharDelimit(JalveBex.Core.Cloud.Models.DatabaseCharDelimiter)" />
        /// </summary>
        [JsonProperty(PropertyName = "metadata")] 
        public string? Metadata { get; set; }

        /// <summary>
        ///     The identifier of the container that this protected object belongs to.
        /// </summary>
        [JsonProperty(PropertyName = "containerId")]
        public string? ContainerId { get; set; }

        /// <summary>
        ///     The identifier of the Protected Object in an external system.
        /// </summary>
        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Default)]
        public required string ExternalSourceId { get; set; }

        /// <summary>
        ///     Specifies whether the protected object should be hidden from the portal.
        /// </summary>
        [JsonProperty(PropertyName = "hidden", Required = Required.Always)]
        public bool Hidden { get; set; }

        /// <summary>
        /// Omitted when null, so the platform gets no lastWriteTime instead of a null.
        /// </summary>
        [JsonProperty(PropertyName = "lastWriteTime", NullValueHandling = NullValueHandling.Ignore)]
        public long? LastWriteTime { get; set; }

        [JsonProperty(PropertyName = "contentLength", NullValueHandling = NullValueHandling.Ignore)]
        public long? ContentLength { get; set; }

        /// <summary>
        /// Required.Always together with the required keyword: it must be set and non-null when
        /// serialized.
        /// </summary>
        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public required string Name { get; set; }

        
        /// <summary>
        /// Parent must be a full name and GUID record, not a bare GUID string.
        /// </summary>
        [JsonProperty(PropertyName = "parent", Required = Required.Always)]
        public required NameAndGuidListRecord Parent { get; set; }

        
        /// <summary>
        /// No string converter, so the type goes out as a number.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public required ProtectedObjectType Type { get; set; }

        
        /// <summary>
        /// Defaults to an empty dictionary so the field is never null unless assigned.
        /// </summary>
        [JsonProperty(PropertyName = "additionalData")]
        public Dictionary<string, object?> AdditionalData { get; set; } = [];

        /// <summary>
        /// Any enumerable is accepted; it is serialized as a JSON array.
        /// </summary>
        [JsonProperty(PropertyName = "tags")]
        public IEnumerable<NameAndGuidListRecord> Tags { get; set; } = new List<NameAndGuidListRecord>();
    }
}
