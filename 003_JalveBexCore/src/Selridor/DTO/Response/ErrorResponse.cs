using System;
using Newtonsoft.Json;
using JalveBex.Core.Selridor.Enum;

namespace JalveBex.Core.Selridor.DTO.Response
{
    /// <summary>
    /// Error body the server returns alongside a numeric code.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ErrorResponse
    {
        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        [JsonProperty("content")]
        public ErrorContent Content { get; set; }

        /// <summary>
        /// Only used internal by CMS , when deserializing.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class ErrorContent
        {
            /// <summary>
            /// What the value is that fails
            /// </summary>
            [JsonProperty("details")]
            public string Details { get; set; }

            /// <summary>
            /// What it does
            /// </summary>
            [JsonProperty("description")]
            public string Description { get; set; }

            /// <summary>
            /// Exception message
            /// </summary>
            [JsonProperty("internal")]
            public string Internal { get; set; }

            /// <summary>
            /// Exception stack trace
            /// </summary>
            [JsonProperty("stackTop")]
            public string StackTop { get; set; }
        }
    }
}
