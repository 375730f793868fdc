/*
 * Backs up one SharePoint site's metadata. The provider reads it, navigation is added only for
 * sites that are not personal, and the result is sent as compact JSON to the cloud service under
 * the task's site GUID. Failures that need not interrupt the task are recorded against that GUID
 * and logged instead of thrown.
 */
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request.SharePoint;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public class SiteBackupFeature : IAsyncDisposable
    {
        private readonly FeatureHelper _featureHelper;
        private readonly IPublicCloudRestService _cloudRestService;
        private readonly ISharePointProvider _sharePointProvider;

        public SiteBackupFeature(SharePointContext sharePointContext, GraphServiceClient graphClient,
            IPublicCloudRestService cloudRestService, ISharePointProvider sharePointProvider, FeatureHelper featureHelper,
            IStageProvider stageProvider)
        {
            _featureHelper = featureHelper;
            _cloudRestService = cloudRestService;
            _sharePointProvider = sharePointProvider;
        }

        /// <summary>
        /// Returns an already completed ValueTask without acting on the injected services.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        public async Task BackupSiteAsync(ProtectedObjectDetails restoredContainer, Site site, ISharePointCloudTask task)
        {
            try
            {
                var details = await _sharePointProvider.GetSiteMetadataAsync(site, task.CancellationSource.Token);

                // Personal sites skip the navigation read, so their Navigation stays as the
                // metadata call left it.
                if (!details.IsPersonal)
                {
                    details.Navigation = await _sharePointProvider.GetNavigationItemsAsync(site.WebUrl);
                }

                await SendSiteMetadataAsync(task, _cloudRestService, details);
            }
            catch (Exception ex)
            {
                // Exceptions that TaskStateHandler says must interrupt the task are rethrown
                // unchanged. Every other failure ends here, and the method then returns normally.
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                _featureHelper.ErrorHandler.SetError(task.SiteGuid, ex);
                _featureHelper.Logger.Error(ex, nameof(BackupSiteAsync));
            }
        }

        /// <summary>
        /// Formatting.None writes the metadata as single-line JSON inside the request's
        /// SiteMetadata string.
        /// </summary>
        private static async Task SendSiteMetadataAsync(ISharePointCloudTask task, IPublicCloudRestService cloudRestService, SiteMetadata details)
        {
            if (!await cloudRestService.TryAddSiteAsync(new SiteSharePointRequest
            {
                Guid = task.SiteGuid,
                SiteMetadata = JsonConvert.SerializeObject(details, Formatting.None)
            }, task.CancellationSource.Token))
            {
                // A false result from TryAddSiteAsync becomes this exception, which
                // BackupSiteAsync then records as the site's error.
                throw new InvalidOperationException($"The metadata of site '{task.SiteGuid}' was not taken");
            }
        }
    }
}
