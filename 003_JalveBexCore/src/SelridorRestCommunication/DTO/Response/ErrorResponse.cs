/*
 * Opt-in error payload; "description" must be present on read, while the details, the internal
 * text and the top of a stack trace are optional strings.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ErrorResponse
    {
        [JsonProperty(PropertyName = "description", Required = Required.Always)]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "details")]
        public string Details { get; set; }

        [JsonProperty(PropertyName = "internal")]
        public string Internal { get; set; }

        [JsonProperty(PropertyName = "stackTop")]
        public string StackTop { get; set; }
    }
}
