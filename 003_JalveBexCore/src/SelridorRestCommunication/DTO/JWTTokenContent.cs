/*
 * Holds the claims of a JWT payload. The exp and iat values are seconds since the Unix epoch, and
 * are exposed as UTC DateTime values through both properties and methods. GetBeginTime matches
 * IssuedAt, and GetExpieredTime matches ExpiresAt.
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class JWTTokenContent
    {
        [JsonProperty("exp")]
        public long Exp { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("iat")]
        public long Iat { get; set; }

        [JsonProperty("iss")]
        public string Iss { get; set; }

        [JsonProperty("sub")]
        public string Sub { get; set; }

        [JsonProperty("ver")]
        public int Ver { get; set; }

        public DateTime ExpiresAt
        {
            // For example, Exp 60 gives 1970-01-01 00:01:00 UTC. Because these getters have no
            // JsonIgnore, they are also written when serializing.
            get => DateTimeOffset.FromUnixTimeSeconds(Exp).UtcDateTime;
        }

        public DateTime IssuedAt
        {
            get => DateTimeOffset.FromUnixTimeSeconds(Iat).UtcDateTime;
        }

        public DateTime GetBeginTime()
        {
            return DateTimeOffset.FromUnixTimeSeconds(Iat).UtcDateTime;
        }

        public DateTime GetExpieredTime()
        {
            return DateTimeOffset.FromUnixTimeSeconds(Exp).UtcDateTime;
        }
    }
}
