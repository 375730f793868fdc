/*
 * Links a cloud record to whether backup is allowed for it.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
	public class UserCloudDetails
	{
		[JsonProperty("backupAllowed")]
		public bool BackupAllowed { get; set; }

        [JsonProperty("cloud")]
        public CloudListRecord CloudDetails { get; set; }
    }
}
