/*
 * Runs a SharePoint restore task. It builds per-task helpers and task details, resolves the stage
 * provider and every storage provider, and opens Graph, batch and SharePoint providers. It then
 * restores, in order, the site, the document libraries, the lists and the pages, and writes the
 * task summary. The site step must succeed first, and its result is stored on the task that the
 * later steps receive. Cancellation propagates; any other failure marks the task FAILED and is
 * only logged.
 */
using JalveBex.Core.Feature;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.BatchProvider;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Services;
using Serilog;
using Serilog.Context;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    [Feature(typeof(SharePointRestoreFeatureMetadata), typeof(Office365Service))]
    public sealed class SharePointRestoreFeature : IFeature, IAsyncDisposable
    {
        private readonly Providers.SharePointProvider.ISharePointProvider.CreateAsync _sharePointProviderAsyncFactory;
        private readonly BatchProvider.Factory _batchProviderFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
        private readonly FeatureHelper.Factory _featureHelperFactory;
        private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
        private readonly ListFeatureHelper.Factory _listFeatureHelperFactory;

        /// <summary>
        /// Assigned from outside after construction; it is used both for the Graph and batch
        /// providers and in the catch block.
        /// </summary>
        public ILogger Logger { get; set; }

        public SharePointRestoreFeature(
            Providers.SharePointProvider.ISharePointProvider.CreateAsync sharePointProviderAsyncFactory,
            BatchProvider.Factory batchProviderFactory,            
            MSGraphProvider.GraphFactory graphFactory,
            OneDriveUploadSessionHandler uploadSessionHandler,
            FeatureHelper.Factory featureHelperFactory, 
            DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory,
            ListFeatureHelper.Factory listFeatureHelperFactory)
        {
            _sharePointProviderAsyncFactory = sharePointProviderAsyncFactory;
            _batchProviderFactory = batchProviderFactory;
            _graphFactory = graphFactory;
            _uploadSessionHandler = uploadSessionHandler;
            _featureHelperFactory = featureHelperFactory;
            _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
            _listFeatureHelperFactory = listFeatureHelperFactory;
        }

        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            try
            {
                var featureHelper = _featureHelperFactory(task.Guid);
                var documentLibraryFeatureHelper = _documentLibraryFeatureHelperFactory(task.Guid);
                var listFeatureHelper = _listFeatureHelperFactory(task.Guid);
                // Built inside the try, so an invalid task is recorded as a FAILED state rather
                // than thrown.
                var taskDetails = new SharePointTaskDetails(task, configuration);
                // Only the stage provider is kept; storage comes from the full list gathered next,
                // which the item restore steps receive.
                var (stageProvider, _) = await featureHelper.GetDefaultProvidersAsync(taskDetails.AdditionalProperties, selridorRestService, taskDetails.CancellationSource.Token);

                var allStorageProviders = await featureHelper.GetAllStorageProvidersAsync(taskDetails.AdditionalProperties, selridorRestService, stageProvider, task.CancellationSource.Token);

                // The Graph and batch providers log through this feature's Logger, while the
                // SharePoint provider uses the per-task helper's logger.
                using (var graphProvider = _graphFactory(Logger, taskDetails.MsGraphConfig))
                using (var batchProvider = _batchProviderFactory(Logger, graphProvider))
                {
                    var sharePointProvider = await _sharePointProviderAsyncFactory(featureHelper.Logger, graphProvider, taskDetails.MsGraphConfig, configuration, task.CancellationSource.Token);
                    await using (sharePointProvider)
                    {
                        var siteRestoreFeature = new SiteRestoreFeature(sharePointProvider, graphProvider.GraphClient, selridorRestService, featureHelper, configuration);
                        var siteRestoreResult = await siteRestoreFeature.ExecuteTaskWithResultAsync(task);
                        // A site error aborts the run; this ArgumentException is caught below and
                        // turns into a FAILED task.
                        if (siteRestoreResult.Status == SiteStatus.Error)
                        {
                            throw new ArgumentException("SiteId");
                        }
                        // Set before the library, list and page steps run, each of which is handed
                        // this same task.
                        task.SiteStatus = siteRestoreResult;

                        var documentLibraryRestoreFeature = new DocumentLibraryRestoreFeature(graphProvider.GraphClient, sharePointProvider, batchProvider, selridorRestService, allStorageProviders, _uploadSessionHandler, featureHelper, documentLibraryFeatureHelper);
                        await documentLibraryRestoreFeature.RestoreDocumentLibrariesAsync(task, configuration);
                        var listRestoreFeature = new ListRestoreFeature(sharePointProvider, graphProvider.GraphClient, selridorRestService, allStorageProviders, featureHelper, listFeatureHelper);
                        await listRestoreFeature.RestoreListsAsync(task, configuration);
                        var pageLibraryRestoreFeature = new PageLibraryRestoreFeature(sharePointProvider, selridorRestService, allStorageProviders, featureHelper, configuration);
                        await pageLibraryRestoreFeature.RestorePagesAsync(task);

                        // Reached only when every restore step succeeds.
                        await featureHelper.SetTaskSummaryAsync(task);
                    }
                }
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation is rethrown for the caller instead of being recorded as an ordinary
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                // Marks the task's own state; Message is cleared, so details of the error go only
                // to the log.
                task.State.StateType = SelridorRestCommunication.Enum.TaskStateType.FAILED;
                task.State.Message = string.Empty;

                Logger.FatalWithSource(ex, "has thrown an exception");
            }
        }

        /// <summary>
        /// Holds nothing to release; every provider lives only within a single run.
        /// </summary>
        public ValueTask DisposeAsync() => default;
    }
}
