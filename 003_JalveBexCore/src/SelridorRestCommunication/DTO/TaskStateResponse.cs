/*
 * Maps a task's state: its last-modified value, a message and the state type.
 */
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TaskStateResponse
    {
        /// <summary>
        /// AllowNull makes the key mandatory, so a payload without lastModified or type fails to
        /// deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "lastModified", Required = Required.AllowNull)]
        public long LastModified { get; set; }
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
        [JsonProperty(PropertyName = "type", Required = Required.AllowNull)]
        public TaskStateType Type { get; set; }
    }
}
