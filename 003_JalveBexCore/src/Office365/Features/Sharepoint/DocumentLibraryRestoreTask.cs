/*
 * Runs a SharePoint document library restore as a cloud task. It checks the task, builds the two
 * helpers, a stage provider and a Graph provider, finds the site, opens a SharePoint context on
 * the site's web URL, then passes all of these to the restore feature and records a task summary.
 * The using declarations release those resources when the method exits. Exceptions that
 * TaskStateHandler says should interrupt the task are rethrown; all others are logged and written
 * to the task state.
 */
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.DTO;
using JalveBex.Core.Tasks;
using Akka.Streams;
using Serilog;

namespace JalveBex.Core.Office365.Features.Sharepoint;

/// <summary>
/// Ties this task to its metadata class and to Office365Service.
/// </summary>
[Feature(typeof(DocumentLibraryRestoreTaskMetadata), typeof(Office365Service))]
public sealed class DocumentLibraryRestoreTask : IFeature, IFeature<ICloudTask>, IAsyncDisposable
{
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    /// <summary>
    /// Nothing is held at class level that needs releasing; per-run resources are disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    public DocumentLibraryRestoreTask(
        SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
        SharePointProvider.Factory sharePointProviderFactory,
        GraphFactory graphFactory,
        OneDriveUploadSessionHandler uploadSessionHandler,
        FeatureHelper.Factory featureHelperFactory,
        DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory)
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _uploadSessionHandler = uploadSessionHandler;
        _featureHelperFactory = featureHelperFactory;
        _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    /// <summary>
    /// Must be set before ExecuteTaskAsync runs, because it is dereferenced with the null-forgiving
    /// operator when creating the Graph provider, the SharePoint context and the fatal log entry.
    /// </summary>
    public Serilog.ILogger? Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService, Configuration configuration, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        try
        {
            // The as cast yields null for a task that is not an ISharePointCloudTask, so a wrong
            // task type surfaces here as an ArgumentNullException, which the catch below handles.
            var cloudTask = task as ISharePointCloudTask;
            ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
            ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

            // Both helpers get the same task id, feature id, error handler, progress sender and
            // materializer.
            var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            var documentLibraryFeatureHelper = _documentLibraryFeatureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            using var stageProvider = featureHelper.GetStageProvider(cloudTask);
            using var graphProvider = _graphFactory(Logger!, cloudTask.GraphConfig, configuration);

            // SiteExternalSourceId is asserted non-null with the null-forgiving operator; a site
            // that cannot be found becomes SiteNotFoundException, which goes through the same
            // catch as any other failure.
            var sharePointSite = await SharePointFeatureHelper.GetSiteAsync(
                cloudTask.SiteExternalSourceId!, 
                graphProvider.GraphClient, 
                featureHelper,
                task.CancellationSource.Token);

            if (sharePointSite == null)
            {
                throw new SiteNotFoundException();
            }

            // Declared after the Graph provider whose client it uses, so it is disposed first when
            // the method exits, because using declarations are released in reverse order.
            await using var sharePointContext = await _createSharePointContextFactory(sharePointSite.WebUrl!, Logger!, graphProvider.GraphClient,
                cloudTask.GraphConfig, task.CancellationSource.Token);

            // The provider logs through the feature helper's logger and error handler, not through
            // this task's Logger.
            var sharePointProvider = _sharePointProviderFactory(sharePointContext, featureHelper.Logger!, graphProvider, featureHelper.ErrorHandler);

            var feature = new DocumentLibraryRestoreFeature(graphProvider.GraphClient, sharePointProvider, cloudRestService,
                stageProvider, _uploadSessionHandler, featureHelper, documentLibraryFeatureHelper);

            await feature.RestoreDocumentLibrariesAsync(cloudTask);

            // Reached only when the restore returns without throwing, so a failed run gets no
            // summary from here.
            featureHelper.SetTaskSummary(cloudTask);
        }
        catch (Exception ex)
        {
            // Interrupting exceptions are rethrown with their stack trace intact; all other
            // exceptions are handled here, so the method then returns normally.
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }
            
            Logger!.FatalWithSource(ex, "has thrown an exception", nameof(DocumentLibraryRestoreTask), nameof(ExecuteTaskAsync));
            TaskStateHandler.HandleError(ex, task.State);
        }
    }
}
