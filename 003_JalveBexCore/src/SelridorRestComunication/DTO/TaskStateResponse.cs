/*
 * Reports a task's state with a type, a message and a last-modified value. Only the properties
 * marked JsonProperty are read or written.
 */
using JalveBex.Core.SelridorRestComunication.Enum;
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TaskStateResponse
    {
        /// <summary>
        /// AllowNull makes the key required, though its JSON value may be null.
        /// </summary>
        [JsonProperty(PropertyName = "lastModified", Required = Required.AllowNull)]
        public long LastModified { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "type", Required = Required.AllowNull)]
        public TaskStateType Type { get; set; }
    }
}
