/*
 * JSON record of a storage session. Required.Always makes deserialization throw when sessionId or
 * backupPath is missing or null, while mountPoint may be absent.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class StorageSession
    {
        [JsonProperty("sessionId", Required = Required.Always)]
        public string SessionId { get; set; }

        [JsonProperty("mountPoint")]
        public string MountPoint { get; set; }

        [JsonProperty("backupPath", Required = Required.Always)]
        public string BackupPath { get; set; }
    }
}
