/*
 * Maps one protected object, with an optional version and storage provider config guid, into a
 * delete-task JSON body.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    /// <summary>
    /// With OptIn, only properties marked with JsonProperty are serialized.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteTaskProtectedObjectWithVersion
    {
        /// <summary>
        /// Required.Always makes Newtonsoft.Json throw when poGuid is missing or null, whether
        /// reading or writing.
        /// </summary>
        [JsonProperty("poGuid", Required = Required.Always)]
        public string ProtectedObjectGuid { get; set; }

        [JsonProperty("povGuid")]
        public string ProtectedObjectVersionGuid { get; set; }

        [JsonProperty("spConfigGuid")]
        public string StorageProviderId { get; set; }
    }
}
