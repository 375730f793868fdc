using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Response
{

    [JsonObject(MemberSerialization.OptIn)]
    public class FileMetadataResponse
    {
        /// <summary>
        /// Required here is the C# keyword only, so JSON may omit it; only externalSourceId is
        /// Required.Always.
        /// </summary>
        [JsonProperty("poGuid")]
        public required string ProtectedObjectGuid { get; set; }
        [JsonProperty("povGuid")]
        public required string ProtectedObjectVersionGuid { get; set; }
        /// <summary>
        /// External source id for different vendors. Eg "driveId+itemId" for OneDrive
        /// </summary>
        [JsonProperty("externalSourceId", Required = Required.Always)]
        public required string ExternalSourceId { get; set; }

        /// <summary>
        /// Used only for checking if hashes are the same or not
        /// </summary>
        /// <returns></returns>
        public bool IsValid { get; internal set; } = true;
    }
}
