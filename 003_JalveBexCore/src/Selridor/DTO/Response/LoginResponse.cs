/*
 * Reads the token and the agent details from a login reply.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    public class LoginResponse
    {
        [JsonProperty("token")]
        public required string Token { get; set; }

        [JsonProperty("agent")]
        public required AgentDetails AgentDetails { get; set; }
    }
}
