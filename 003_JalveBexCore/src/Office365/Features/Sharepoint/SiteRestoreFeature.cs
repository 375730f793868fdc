using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Enums;
using JalveBex.Core.Feature;
using JalveBex.Core.SelridorRestComunication;
using JalveBex.Core.SelridorRestComunication.DTO;
using JalveBex.Core.SelridorRestComunication.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using Serilog;
using JalveBex.Core.Infrastructure.Builders;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    /// <summary>
    /// Feature metadata definition for SharePoint site restore.
    /// </summary>
    public sealed class SiteRestoreFeatureMetadata : FeatureMetadata
    {
        public SiteRestoreFeatureMetadata() :
            base(
                new FeatureName("SHAREPOINT SITE RESTORE"),
                "sharepoint",
                true,
                new CustomParameterKeyRequestBuilder()
                .SetDeleted()
                .SetIncludeInRestore()
                .SetOverwrite()
                .SetPointInTime()
                .Build().ToImmutableArray())
        { }
    }

    /// <summary>
    /// Restores a SharePoint site from stored details and reports its resulting status.
    /// </summary>
    [Feature(typeof(SiteRestoreFeatureMetadata), typeof(Office365Service))]
    public sealed class SiteRestoreFeature : IFeature, IAsyncDisposable
    {
        private readonly ISharePointProvider.CreateAsync _asyncFactory;
        private readonly FeatureHelper _featureHelper;

        public SiteRestoreFeature(ILogger logger, ISharePointProvider.CreateAsync asyncFactory, FeatureHelper featureHelper)
        {
            Logger = logger;
            _asyncFactory = asyncFactory;
            _featureHelper = featureHelper;
        }

        /// <summary>
        /// Any failure is logged, recorded against the site GUID and returned as SiteStatus.Error
        /// instead of being thrown.
        /// </summary>
        public async Task<SiteStatusResult> ExecuteTaskWithResultAsync(
            TaskDetailsForAgent task, IPublicSelridorRestService service, Configuration configuration)
        {
            var taskDetails = new SharePointTaskDetails(task, configuration);

            try
            {
                // The provider is built per task from that task's service configuration.
                var provider = await _asyncFactory(Logger,
                    MSGraphConfig.ToMSGraphConfig(task.Settings.ServiceConfig, configuration, task.Guid, task.FeatureId),
                    configuration,
                    task.CancellationSource.Token);

                // necessary sites information for provider	
                var sharePointSiteDetails = await service.GetSharePointSiteDetailsAsync(taskDetails.SiteGuid,
                    taskDetails.CancellationSource.Token);

                return await RestoreSiteAsync(provider, sharePointSiteDetails, task.CancellationSource.Token);
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "ExecuteTaskWithResultAsync");
                _featureHelper.ErrorHandler.SetError(taskDetails.SiteGuid, ex);

                return new SiteStatusResult
                {
                    Status = SiteStatus.Error
                };
            }
        }

        /// <summary>
        /// Discards the result; errors are already recorded by ExecuteTaskWithResultAsync.
        /// </summary>
        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService service, Configuration configuration)
        {
            await ExecuteTaskWithResultAsync(task, service, configuration);
        }

        public ILogger Logger { get; set; }

        public ValueTask DisposeAsync()
        {
            return default;
        }

        /// <summary>
        /// The site is recreated only when it does not exist. Navigation and metadata are then
        /// applied in both cases.
        /// </summary>
        private async Task<SiteStatusResult> RestoreSiteAsync(ISharePointProvider provider, SharePointSiteDetails sharePointSiteDetails, CancellationToken? token = default)
        {
            try
            {
                // The status read here is returned unchanged, so a result of NotExist means the
                // site was recreated by this call.
                var status = await provider.GetSiteStatusAsync(sharePointSiteDetails.WebUrl, token);

                if (status == SiteStatus.NotExist)
                {
                    await provider.RestoreSiteFromDetailsAsync(sharePointSiteDetails, token);
                }

                // Null navigation occurs for personal sites, which are backed up without it.
                if (sharePointSiteDetails.Navigation is null)
                {
                    _featureHelper.Logger.Information("RestoreSiteAsync: Navigation is empty.");
                }
                else
                {
                    await provider.UpdateNavigationsAsync(sharePointSiteDetails.WebUrl, sharePointSiteDetails.Navigation);
                }

                // Metadata is updated last, and the site it returns supplies the IDs for the
                // result.
                var site = await provider.UpdateSiteMetadataAsync(sharePointSiteDetails);

                // SiteId has the form "domain,siteId,rootWebId".
                return new SiteStatusResult
                {
                    Status = status,
                    SiteId = $"{provider.TenantDetails.Domain},{site.Id},{site.RootWeb.Id}",
                    WebUrl = sharePointSiteDetails.WebUrl
                };
            }
            catch (Exception ex)
            {
                // Errors here are keyed by the web URL, not by the site GUID.
                _featureHelper.ErrorHandler.SetError(sharePointSiteDetails.WebUrl, ex);
                _featureHelper.Logger.Error(sharePointSiteDetails.WebUrl, ex);

                return new SiteStatusResult
                {
                    Status = SiteStatus.Error
                };
            }
        }
    }
}
