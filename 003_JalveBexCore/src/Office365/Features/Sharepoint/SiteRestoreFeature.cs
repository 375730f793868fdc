using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    /// <summary>
    /// Restores a SharePoint site from its backed-up metadata and reports its resulting status.
    /// </summary>
    public sealed class SiteRestoreFeature : IAsyncDisposable
    {
        private readonly ISharePointProvider _sharePointProvider;
        private readonly IPublicCloudRestService _cloudRestService;
        private readonly FeatureHelper _featureHelper;
        private readonly Configuration _configuration;

        public SiteRestoreFeature(SharePointContext sharePointContext, ISharePointProvider sharePointProvider,
            GraphServiceClient graphClient, IPublicCloudRestService cloudRestService, FeatureHelper featureHelper,
            Configuration configuration, IStageProvider stageProvider)
        {
            _sharePointProvider = sharePointProvider;
            _cloudRestService = cloudRestService;
            _featureHelper = featureHelper;
            _configuration = configuration;
        }

        /// <summary>
        /// Any failure is logged, recorded against the site GUID and returned as SiteStatus.Error
        /// instead of being thrown.
        /// </summary>
        public async Task<SiteStatusResult> ExecuteTaskWithResultAsync(ISharePointCloudTask task, SiteMetadata siteMetadata,
            ProtectedObjectType type)
        {
            _featureHelper.SetProgress(task, totalObjects: 1);
            try
            {
                var result = await RestoreSiteAsync(siteMetadata, type, task.CancellationSource.Token);
                if (result.Status is not SiteStatus.Error)
                {
                    _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                }

                return result;
            }
            catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
            {
                _featureHelper.Logger.Error(ex, "ExecuteTaskWithResultAsync");
                _featureHelper.ErrorHandler.SetError(task.SiteGuid, ex);

                return new SiteStatusResult
                {
                    Status = SiteStatus.Error
                };
            }
        }

        /// <summary>
        /// The site and its settings as the backup holds them, then its navigation and owner, and the
        /// publishing of its pages; the task's summary counts the site.
        /// </summary>
        public async Task RestoreSiteAsync(ISharePointCloudTask task, ProtectedObjectType type)
        {
            var siteMetadata = await _cloudRestService.GetSiteMetadataAsync(task.SiteGuid, task.CancellationSource.Token);
            ArgumentNullException.ThrowIfNull(siteMetadata, nameof(siteMetadata));

            var siteStatus = await ExecuteTaskWithResultAsync(task, siteMetadata, type);
            if (siteStatus.Status is SiteStatus.Error)
            {
                _featureHelper.SetTaskSummary(task, errorsOccured: true);
                return;
            }

            task.SiteStatus = siteStatus;
            await RestoreNavigationAsync(siteStatus.WebUrl, siteMetadata);
            await RestoreOwnerSiteIsNotSetAsync(siteMetadata);
            await PublishAllPages(siteStatus.WebUrl, siteMetadata);

            _featureHelper.SetTaskSummary(task);
        }

        /// <summary>
        /// Null navigation occurs for personal sites, which are backed up without it.
        /// </summary>
        public async Task RestoreNavigationAsync(string webUrl, SiteMetadata siteMetadata)
        {
            if (siteMetadata.Navigation is null)
            {
                _featureHelper.Logger.Information("RestoreSiteAsync: Navigation is empty.");
                return;
            }

            await _sharePointProvider.RestoreNavigationAsync(webUrl, siteMetadata.Navigation);
        }

        /// <summary>
        /// A site without an owner (as a re-created one may be) gets the backed-up owner.
        /// </summary>
        public async Task RestoreOwnerSiteIsNotSetAsync(SiteMetadata siteMetadata)
        {
            if (await _sharePointProvider.GetSiteOwner() != null)
            {
                return;
            }

            var owner = siteMetadata.Owner?.UserPrincipalName ?? siteMetadata.Owner?.Email ?? siteMetadata.Owner?.LoginName;
            if (string.IsNullOrEmpty(owner))
            {
                _featureHelper.Logger.Information("RestoreOwnerSiteIsNotSetAsync: the backup holds no owner of {WebUrl}.", siteMetadata.WebUrl);
                return;
            }

            await _sharePointProvider.SetSiteOwner(owner);
        }

        /// <summary>
        /// Publishes the pages, then makes the backed-up home page the site's welcome page again.
        /// </summary>
        public async Task PublishAllPages(string webUrl, SiteMetadata siteMetadata)
        {
            await _sharePointProvider.PublishPages(webUrl);

            if (!string.IsNullOrEmpty(siteMetadata.WelcomePage))
            {
                await _sharePointProvider.SetWelcomePage(webUrl, siteMetadata.WelcomePage);
            }
        }

        public ValueTask DisposeAsync()
        {
            return default;
        }

        /// <summary>
        /// The site is recreated only when it does not exist: from the tenant's recycle bin, else made
        /// anew. Its settings are then applied in both cases.
        /// </summary>
        private async Task<SiteStatusResult> RestoreSiteAsync(SiteMetadata siteMetadata, ProtectedObjectType type, CancellationToken token)
        {
            try
            {
                // The status read here is returned unchanged, so a result of NotFound means the
                // site was recreated by this call.
                var status = await _sharePointProvider.GetSiteStatusAsync(siteMetadata.WebUrl);

                if (status == SiteStatus.NotFound)
                {
                    await RecreateSiteAsync(siteMetadata, token);
                }

                // Metadata is updated last, and the site it returns supplies the IDs for the
                // result.
                var site = await _sharePointProvider.RestoreSiteMetadataAsync(siteMetadata);
                _featureHelper.Logger.Information("{Type} '{WebUrl}', action '{Action}', status 'completed'", type,
                    siteMetadata.WebUrl, status == SiteStatus.NotFound ? "Add" : "Update");

                // SiteId has the form "domain,siteId,rootWebId".
                return new SiteStatusResult
                {
                    Status = status,
                    SiteId = $"{new Uri(site.Url).Host},{site.Id},{site.RootWeb.Id}",
                    WebUrl = siteMetadata.WebUrl
                };
            }
            catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
            {
                // Errors here are keyed by the web URL, not by the site GUID.
                _featureHelper.ErrorHandler.SetError(siteMetadata.WebUrl, ex);
                _featureHelper.Logger.Error(ex, "{Type} '{WebUrl}', action 'Update', status 'failed'", type, siteMetadata.WebUrl);

                return new SiteStatusResult
                {
                    Status = SiteStatus.Error
                };
            }
        }

        /// <summary>
        /// A site still in the recycle bin comes back from there; otherwise it is made anew with the
        /// backed-up template, under its parent when it was a subsite.
        /// </summary>
        private async Task RecreateSiteAsync(SiteMetadata siteMetadata, CancellationToken token)
        {
            await _sharePointProvider.RestoreDeletedSiteFromRecycledBinAsync(siteMetadata.WebUrl, siteMetadata.DisplayName,
                _configuration.RestoreItemInterval, token);

            if (await _sharePointProvider.GetSiteStatusAsync(siteMetadata.WebUrl) != SiteStatus.NotFound)
            {
                return;
            }

            if (string.IsNullOrEmpty(siteMetadata.ParentSiteId))
            {
                await _sharePointProvider.CreateOtherSiteAsync(siteMetadata, token);
            }
            else
            {
                await _sharePointProvider.CreateSubSiteAsync(siteMetadata, token);
            }
        }
    }
}
