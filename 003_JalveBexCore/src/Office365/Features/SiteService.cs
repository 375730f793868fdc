/*
 * Loads every SharePoint site of the tenant through a per-call SiteProvider and converts each site
 * into a request object tagged with the service configuration's Guid. Conversion failures are
 * counted and logged instead of being thrown, so one bad site does not stop the rest from being
 * processed.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using Serilog;
using System.Linq;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    public sealed class SiteService
    {
        private readonly SiteProvider.Factory _siteProviderFactory;

        public SiteService(ILogger logger, SiteProvider.Factory siteProviderFactory)
        {
            Logger = logger;
            _siteProviderFactory = siteProviderFactory;
        }

        private ILogger Logger { get; }

        public async Task<SharePointSiteResult<SharePointSiteRequest>> GetActiveSitesAsync(TaskDetailsForAgent syncTask, IMSGraphProvider graphProvider)
        {
            var result = new SharePointSiteResult<SharePointSiteRequest>();
            var settings = syncTask.Settings.ServiceConfig;
            using var siteProvider = _siteProviderFactory(Logger, graphProvider);
            var sharePointSites = await siteProvider.GetAllSitesForTenantAsync(graphProvider, syncTask);

            Logger.Debug("Imported sites from sharepoint {Total}", sharePointSites.Count());

            foreach (var sharePointSite in sharePointSites)
            {
                // Starts as null so that a site whose conversion throws is skipped. A conversion
                // that returns null without throwing is neither added nor counted, so Success plus
                // Failed can be lower than the number of sites.
                SharePointSiteRequest tmpSite = null;

                try
                {
                    tmpSite = sharePointSite.ToSharePointSite(settings.Guid);
                }
                catch (System.Exception e)
                {
                    result.Failed += 1;
                    Logger.Error(e, "Error while binding an SharePoint site to a Tallatix site");
                }

                if (tmpSite is not null)
                {
                    result.Items.Add(tmpSite);
                    result.Success += 1;
                }
            }

            // For example, with 10 sites of which 2 throw, the result holds 8 items, with Success
            // at 8 and Failed at 2.
            return result;
        }
    }
}
