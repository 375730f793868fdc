/*
 * Gives a feature's guid, name, parameter flag and last successful execution as seen in user
 * details. LastSuccessfulExecution is 0 when the key is absent.
 */
using JalveBex.Core.DTO;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class ServiceFeatureListRecordForUserDetails
    {
        [Newtonsoft.Json.JsonProperty("guid")]
        public string Guid { get; set; }

        [Newtonsoft.Json.JsonProperty("lastSuccessfulExecution")]
        public long LastSuccessfulExecution { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }
    }
}
