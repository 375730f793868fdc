/*
 * Opt-in JSON body reporting the outcome of a file save, keyed by the temporary object guid, with
 * the final object and version guids when they are known.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfirmationSaveFileRequest
    {
        [JsonProperty(PropertyName = "success", Required = Required.Always)]
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Required.Always makes Newtonsoft throw when this is null, on write as well as on read;
        /// the required bools always carry a value.
        /// </summary>
        [JsonProperty(PropertyName = "poTempGuid", Required = Required.Always)]
        public string ProtectedObjectTempGuid { get; set; }

        [JsonProperty(PropertyName = "poGuid")]
        public string ProtectedObjectGuid { get; set; }

        [JsonProperty(PropertyName = "povGuid")]
        public string ProtectedObjectVersionGuid { get; set; }

        [JsonProperty(PropertyName = "isNewFile", Required = Required.Always)]
        public bool IsNewFile { get; set; }

        [JsonProperty(PropertyName = "fileSize")]
        public long FileSize { get; set; }
    }
}
