/*
 * Credentials body: a guid and a password, sent as "guid" and "password".
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class LoginRequest
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
