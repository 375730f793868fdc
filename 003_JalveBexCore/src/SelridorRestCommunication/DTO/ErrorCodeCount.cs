/*
 * Pairs an error code with how many times it occurred, as read from JSON.
 */
using JalveBex.Core.Enums;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class ErrorCodeCount
    {
        [JsonProperty("code")]
        public ErrorCode Code { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
