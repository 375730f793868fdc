/*
 * Response holding the guid of a started asynchronous job; reading JSON without "asyncJobGuid"
 * throws.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AsyncJobGuidResponse
    {
        [JsonProperty(PropertyName = "asyncJobGuid", Required = Required.Always)]
        public string AsyncJobGuid { get; set; }
    }
}
