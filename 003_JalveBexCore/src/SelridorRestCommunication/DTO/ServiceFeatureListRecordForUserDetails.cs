/*
 * Short feature entry shown within user details: guid, name, the request-parameter flag and a long
 * lastSuccessfulExecution value.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class ServiceFeatureListRecordForUserDetails
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("lastSuccessfulExecution")]
        public long LastSuccessfulExecution { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }
    }
}
