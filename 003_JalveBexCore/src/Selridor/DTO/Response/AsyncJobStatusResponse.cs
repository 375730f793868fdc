/*
 * Reads an asynchronous job's status: finished must be present, while a missing success field
 * leaves IsSuccess null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AsyncJobStatusResponse
    {
        [JsonProperty("finished", Required = Required.Always)]
        public required bool IsFinished { get; set; }

        [JsonProperty("success")]
        public bool? IsSuccess { get; set; }
    }
}
