/*
 * Pairs an external source id with a name for a single update; either can be null and is then
 * written as JSON null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class NameAndExternalIDUpdateRequest
    {
        public NameAndExternalIDUpdateRequest(string? externalSourceID, string? name)
        {
            ExternalSourceID = externalSourceID;
            Name = name;
        }

        [JsonProperty("externalSourceId")]
        public string? ExternalSourceID { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }
    }
}
