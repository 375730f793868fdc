/*
 * Wraps an EmailMessage with a numeric UnprotectedAt value for JSON; a null Item is left out of
 * the output.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.EWS
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class UnprotectedObject
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EmailMessage? Item { get; set; }

        [JsonProperty]
        public long UnprotectedAt { get; set; }
    }
}
