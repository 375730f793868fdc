/*
 * Service entry for a user: guid, name, allowed flag, config record and feature list.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
	public class UserServiceDetails
	{
		public UserServiceDetails()
		{
			// Features starts empty, so it is non-null unless the JSON explicitly sets it to null.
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
