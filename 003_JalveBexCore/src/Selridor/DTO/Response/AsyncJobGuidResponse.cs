/*
 * Reads the guid of a started asynchronous job; deserialization fails if asyncJobGuid is missing.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AsyncJobGuidResponse
    {
        [JsonProperty("asyncJobGuid", Required = Required.Always)]
        public required string AsyncJobGuid { get; set; }
    }
}
