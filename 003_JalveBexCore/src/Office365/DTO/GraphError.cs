/*
 * Code and message of a Graph error, mapped from the JSON "code" and "message" fields.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO
{
    public class GraphError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
