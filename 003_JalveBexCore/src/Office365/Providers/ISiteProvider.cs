using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Site = Microsoft.Graph.Site;

namespace JalveBex.Core.Office365.Providers
{
    /// <summary>
    /// Provider for SharePoint sites.
    /// </summary>
    public interface ISiteProvider : IProviderBase<Site>, IDisposable
    {
        /// <summary>
        /// Gets all the SharePoint sites of the tenant.
        /// </summary>
        /// <param name="graphProvider">Graph provider API class.</param>
        /// <param name="cloudTask">The task instance associated to this operation.</param>
        /// <returns>List of the sites of the tenant.</returns>
        Task<IList<SharePointSiteEntity>> GetAllSitesForTenantAsync(IMSGraphProvider graphProvider, ICloudTask cloudTask);
    }
}
