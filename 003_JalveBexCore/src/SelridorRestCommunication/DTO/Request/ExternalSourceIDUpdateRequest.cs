/*
 * Body carrying one external source id, set by the only constructor, which Newtonsoft also uses on
 * read by matching the parameter name.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class ExternalSourceIDUpdateRequest
    {
        public ExternalSourceIDUpdateRequest(string externalSourceID) 
        {
            ExternalSourceID = externalSourceID;
        }

        [JsonProperty("externalSourceId")]
        public string ExternalSourceID { get; set; }
    }
}
