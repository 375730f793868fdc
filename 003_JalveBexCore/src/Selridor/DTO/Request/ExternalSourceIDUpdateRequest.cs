/*
 * Wraps one external source id for an update, serialized as externalSourceId; a null id is written
 * as JSON null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class ExternalSourceIDUpdateRequest
    {
        public ExternalSourceIDUpdateRequest(string? externalSourceID) => ExternalSourceID = externalSourceID;
       
        [JsonProperty("externalSourceId")]
        public string? ExternalSourceID { get; set; }
    }
}
