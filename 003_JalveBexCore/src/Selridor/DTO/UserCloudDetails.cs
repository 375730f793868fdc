/*
 * JSON pair of a backup-allowed flag and a cloud record.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    public class UserCloudDetails
    {
        [JsonProperty("backupAllowed")]
        public bool BackupAllowed { get; set; }

        [JsonProperty("cloud")]
        public CloudListRecord CloudDetails { get; set; }
    }
}
