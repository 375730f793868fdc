using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    /// Lighter feature record attached to a user, carrying the last successful run.
    /// </summary>
    public class ServiceFeatureListRecordForUserDetails
    {
        [JsonProperty("guid")]
        public required string Guid { get; set; }
        [JsonProperty("lastSuccessfulExecution")]
        public long LastSuccessfulExecution { get; set; }
        [JsonProperty("name")]
        public required string Name { get; set; }
        /// <summary>
        ///  "Backup OneDrive","Backup SharePoint O365","Backup Teams" should all be false
        /// "Restore OneDrive", "Restore SharePoint O365" , "Restore Teams" should all be true
        /// </summary>
        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }
    }
}
