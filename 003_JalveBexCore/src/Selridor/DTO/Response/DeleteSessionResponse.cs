/*
 * Deserializes a delete-session reply: the protected entity's type string and guid, plus a nested
 * session object whose fields all arrive as strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteSessionResponse
    {
        /// <summary>
        /// The protected entity. "FILESYSTEM" , "MICROSOFT365DATA"
        /// </summary>
        [JsonProperty("protectedEntityType")]
        public string ProtectedEntity { get; set; }
        [Newtonsoft.Json.JsonProperty("protectedEntityGuid")]
        public string ProtectedEntityGuid { get; set; }
        /// <summary>
        /// Stays null when the reply has no session field.
        /// </summary>
        [JsonProperty("session")]
        public SessionValue Session { get; set; }

        /// <summary>
        /// Nested type for the session part; it is opt-in, so only its five tagged fields are read,
        /// and any other field in the session object is ignored.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class SessionValue
        {
            [JsonProperty("sessionGuid")]
            public string SessionGuid { get; set; }
            [JsonProperty("sessionId")]
            public string SessionId { get; set; }
            [JsonProperty("backupPath")]
            public string BackupPath { get; set; }
            [JsonProperty("mountPoint")]
            public string MountPoint { get; set; }
            [JsonProperty("spConfigGuid")]
            public string SpConfigGuid { get; set; }
        }
    }
}
