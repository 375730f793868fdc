/*
 * JSON pair of an error code and a count, used as an entry of the errorCodes list in TaskState.
 */
using JalveBex.Core.Enums;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO
{
    public class ErrorCodeCount
    {
        [JsonProperty("code")]
        public ErrorCode Code { get; set; }
        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
