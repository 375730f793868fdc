/*
 * Status of an asynchronous job: "finished" is required, while "success" stays null when that key
 * is missing or null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AsyncJobStatusResponse
    {
        [JsonProperty(PropertyName = "finished", Required = Required.Always)]
        public bool IsFinished { get; set; }

        [JsonProperty("success")]
        public bool? IsSuccess { get; set; }
    }
}
