/*
 * Generic envelope: content of type T plus a required error code, where 0 means success.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RestResponseObject<T>
    {
        [JsonProperty(PropertyName = "content")]
        public T Content { get; set; }

        [JsonProperty(PropertyName = "errorCode", Required = Required.Always)]
        public int ErrorCode { get; set; }

        /// <summary>
        /// No JsonProperty under opt-in, so JSON never fills this; code must set it.
        /// </summary>
        public ErrorResponse ErrorResponse { get; set; }

        /// <summary>
        /// Example: errorCode 0 gives true; any other value, such as 3, gives false.
        /// </summary>
        public bool IsSuccess { get { return ErrorCode == 0; } }
    }
}
