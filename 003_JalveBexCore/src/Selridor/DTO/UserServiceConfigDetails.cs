/*
 * JSON pair of an allowed flag and a service configuration given as a name-and-guid record.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    public class UserServiceConfigDetails
    {
        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("serviceConfig")]
        public NameAndGuidListRecord ServiceConfig { get; set; }
    }
}
