/*
 * Body that sets a protected object's hidden flag.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class HideProtectedObjectRequest
    {
        [JsonProperty("hidden")]
        public bool Hidden { get; set; }
    }
}
