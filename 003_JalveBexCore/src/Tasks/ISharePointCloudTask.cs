using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Office365.DTO.SharePoint;
using System;

namespace JalveBex.Core.Tasks
{
    /// <summary>
    /// SiteGuid is the provider's identifier and SiteExternalSourceId is SharePoint's, so lookups
    /// must use the matching one; status and site details can be set while the task runs.
    /// </summary>
    public interface ISharePointCloudTask : ICloudTask, IDisposable
    {
        /** The unique identification of site within a Protection Service Provider (PSP). This is used when generating
         * temporary source system ID - please, check Migration.GenerateTemporarySourceSystemId for more details. */
        public string SiteGuid { get; }

        /** Unique identification of site within Source System - e.g. ID of site in SharePoint. */
        public string SiteExternalSourceId { get; }
    
        /** The ID of site's Group within AAD. */
        public string GroupGuid { get; }
        /** The runtime site status. */
        public SiteStatusResult SiteStatus { get; set; }
        
        /** The site details. */
        public Site Site { get; set; }
    }
}
