/*
 * Token endpoint response mapped from its snake_case JSON fields, with the absolute expiry also
 * exposed as a UTC DateTime.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth;

public class AuthToken
{
    [JsonProperty("access_token")] public required string Access_token { get; set; }

    /// <summary>
    /// Expires_on holds Unix seconds, so a value of 0 maps to the Unix epoch in UTC.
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
