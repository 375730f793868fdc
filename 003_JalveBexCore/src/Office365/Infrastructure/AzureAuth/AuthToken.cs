/*
 * Holds an OAuth token response that Newtonsoft deserializes, mapping each snake_case JSON field
 * to a property by its JsonProperty name.
 */
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth
{
    public class AuthToken
    {
        [JsonProperty("access_token")]
        public required string Access_token { get; set; }

        /// <summary>
        /// Reads expires_on as Unix seconds in UTC and ignores expires_in. For example, 3600 gives
        /// one hour after the epoch.
        /// </summary>
        public DateTime ExpirationDate => DateTimeOffset.FromUnixTimeSeconds(Expires_on).UtcDateTime;

        [JsonProperty("expires_in")]
        public long Expires_in { get; set; }

        [JsonProperty("expires_on")]
        public long Expires_on { get; set; }

        [JsonProperty("ext_expires_in")]
        public long Ext_expires_in { get; set; }

        [JsonProperty("not_before")]
        public long Not_before { get; set; }

        [JsonProperty("resource")]
        public string? Resource { get; set; }

        [JsonProperty("token_type")]
        public string? Token_type { get; set; }
    }
}
