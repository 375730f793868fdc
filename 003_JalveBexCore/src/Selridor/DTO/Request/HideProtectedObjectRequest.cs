/*
 * Body with a single hidden flag, which is false unless set.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class HideProtectedObjectRequest
    {
        [JsonProperty("hidden")]
        public bool Hidden { get; set; }
    }
}
