using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    /// Both fields are required members and must be set at object creation.
    /// </summary>
    public class LoginRequest
    {
        /// <summary>
        ///     The agent's guid.
        /// </summary>
        [JsonProperty("guid")]
        public required string Guid { get; set; }

        /// <summary>
        ///     A SHA256 hashed password guid combination.
        /// </summary>
        [JsonProperty("password")]
        public required string Password { get; set; }
    }
}
