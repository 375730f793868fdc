/*
 * Generic envelope for API responses, holding the content and an error code; only an error code of
 * 0 counts as success.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RestResponseObject<T>
    {
        [JsonProperty(PropertyName = "content")]
        public T? Content { get; set; }

        public ErrorResponse? ErrorResponse { get; set; }

        /// <summary>
        /// Starts at -99999, so IsSuccess stays false unless a response actually sets errorCode to
        /// 0.
        /// </summary>
        [JsonProperty(PropertyName = "errorCode", Required = Required.Always)]
        public int ErrorCode { get; set; } = -99999;

        public bool IsSuccess => ErrorCode == 0;
    }
}
