/*
 * Task state reported in JSON. The lastModified and type keys are Required.Always, so JSON that
 * lacks either one, or sets it to null, fails to deserialize; message is optional.
 */
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TaskStateResponse
    {
        [JsonProperty(PropertyName = "lastModified", Required = Required.Always)]
        public long LastModified { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string? Message { get; set; }

        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public TaskStateType Type { get; set; }
    }
}
