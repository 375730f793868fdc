/*
 * Login result: a token string and the agent's details under "agent".
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    public class LoginResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("agent")]
        public AgentDetails AgentDetails { get; set; }
    }
}
