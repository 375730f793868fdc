/*
 * Error object inside a failed batch entry, mapping the JSON code, message and innerError fields.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class Error
    {
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        [JsonProperty(PropertyName = "innerError")]
        public InnerError InnerError { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
