/*
 * Server answer for a file's metadata, pairing the temporary guid and external id with the
 * assigned object guid when one is given.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FileMetadataResponse
    {
        [JsonProperty(PropertyName = "poGuid")]
        public string ProtectedObjectGuid { get; set; }

        [JsonProperty(PropertyName = "tempGuid", Required = Required.Always)]
        public string TempGuid { get; set; }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string ExternalSourceId { get; set; }

        /// <summary>
        /// Not a JSON property under opt-in, so it starts true and only code in this assembly can
        /// change it.
        /// </summary>
        public bool IsValid { get; internal set; } = true;
    }
}
