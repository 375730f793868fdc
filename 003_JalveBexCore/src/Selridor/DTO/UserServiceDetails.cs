/*
 * JSON record of a service inside a user's details: guid, name, allowed flag, config record and a
 * feature list.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Selridor.DTO
{
    public class UserServiceDetails
    {
        /// <summary>
        /// Features starts empty so a new instance can take features at once.
        /// </summary>
        public UserServiceDetails()
        {
            Features = new List<ServiceFeatureListRecordForUserDetails>();
        }

        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("config")]
        public NameAndGuidListRecord Config { get; set; }

        [JsonProperty("features")]
        public List<ServiceFeatureListRecordForUserDetails> Features { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
