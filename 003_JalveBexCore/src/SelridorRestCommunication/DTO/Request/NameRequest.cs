/*
 * Body holding a single name under the "name" key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class NameRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
