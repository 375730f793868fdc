using System;
using System.Threading.Tasks;
using JalveBex.Core.Enums;
using JalveBex.Core.SelridorRestComunication;
using JalveBex.Core.SelridorRestComunication.DTO.Request.SharePoint;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    /// <summary>
    /// Collects site metadata and sends it to the REST service. It holds nothing that needs
    /// disposal.
    /// </summary>
    public class SiteBackupFeature : IAsyncDisposable
    {
        private readonly FeatureHelper _featureHelper;

        public SiteBackupFeature(FeatureHelper featureHelper)
        {
            _featureHelper = featureHelper;
        }

        public ValueTask DisposeAsync()
        {
            return default;
        }

        /// <summary>
        /// Failures are recorded against the site GUID and logged, not thrown, so one failing site
        /// does not stop the caller.
        /// </summary>
        public async Task BackupSiteAsync(Site site, ISharePointProvider provider, SharePointTaskDetails taskDetails, IPublicSelridorRestService restService)
        {
            try
            {
                var details = await provider.GetSiteMetadataAsync(site, taskDetails.CancellationSource.Token);

                // Navigation is fetched only for non-personal sites; personal sites are sent with
                // Navigation left unset.
                if (!details.IsPersonal)
                {
                    details.Navigation = await provider.GetNavigationItemsAsync(site.WebUrl);
                }

                await SendSiteMetadataAsync(taskDetails, restService, details);
            }
            catch (Exception ex)
            {
                _featureHelper.ErrorHandler.SetError(taskDetails.SiteGuid, ex);
                _featureHelper.Logger.Error(ex, nameof(BackupSiteAsync));
            }
        }

        /// <summary>
        /// Metadata is sent as compact JSON in a single string field.
        /// </summary>
        private static async Task SendSiteMetadataAsync(SharePointTaskDetails task, IPublicSelridorRestService selridorRestService, SelridorRestComunication.DTO.SharePointSiteDetails details)
        {
            await selridorRestService.AddSharePointSiteAsync(new SiteSharePointRequest
            {
                Guid = task.SiteGuid,
                SiteMetadata = JsonConvert.SerializeObject(details, Formatting.None)
            }, task.CancellationSource.Token);
        }
    }
}
