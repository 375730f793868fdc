/*
 * Runs a SharePoint site backup task. It builds task details, per-task helpers and the stage and
 * storage providers, and checks that the server is at least version 3.18. It then opens Graph and
 * SharePoint providers and backs up, in order, the site itself, its pages (not for personal
 * sites), its document libraries and its lists, and finally writes the task summary. All item
 * backups share one restore container, found or created under the site's 'office365' directory and
 * revived if the server marks it deleted. Cancellation propagates; any other exception marks the
 * task FAILED and is logged, not rethrown.
 */
using JalveBex.Core.Feature;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Injection;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.DriveItemProvider;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Services;
using Microsoft.Graph;
using Serilog;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Context;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    [Feature(typeof(SharePointBackupFeatureMetadata), typeof(Office365Service))]
    public sealed class SharePointBackupFeature : IFeature, IAsyncDisposable
    {
        private readonly ISharePointProvider.CreateAsync _sharePointProviderAsyncFactory;
        private readonly Providers.DriveItemProvider.Factory _driveItemProviderFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly HttpMessageHandlerFactory _httpMessageHandlerFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;
        private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
        private readonly ListFeatureHelper.Factory _listFeatureHelperFactory;

        public SharePointBackupFeature(
            Configuration configuration,
            ISharePointProvider.CreateAsync sharePointProviderAsyncFactory,
            Providers.DriveItemProvider.Factory driveItemProviderFactory,
            MSGraphProvider.GraphFactory graphFactory,            
            HttpMessageHandlerFactory httpMessageHandlerFactory,
            FeatureHelper.Factory featureHelperFactory,
            DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory,
            ListFeatureHelper.Factory listFeatureHelperFactory)
        {
            Configuration = configuration;
            _sharePointProviderAsyncFactory = sharePointProviderAsyncFactory;
            _driveItemProviderFactory = driveItemProviderFactory;
            _graphFactory = graphFactory;            
            _httpMessageHandlerFactory = httpMessageHandlerFactory;
            _featureHelperFactory = featureHelperFactory;
            _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
            _listFeatureHelperFactory = listFeatureHelperFactory;
        }

        private Configuration Configuration { get; }
        /// <summary>
        /// A new Version instance on each read, compared by value in IsServerCompatibleAsync and
        /// quoted in the too-old error message.
        /// </summary>
        private static Version ServerCompabilityVersion => new Version(3, 18);
        /// <summary>
        /// Assigned from outside after construction; the catch block in ExecuteTaskAsync logs
        /// through it, so it must be set before a task can fail.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Holds nothing to release; every provider is created and disposed within a single
        /// ExecuteTaskAsync run.
        /// </summary>
        public ValueTask DisposeAsync() => default;

        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            // Built before the try, so a null task escapes as an exception instead of marking the
            // task FAILED; the catch block also needs this variable in scope.
            var taskDetails = new SharePointTaskDetails(task, configuration);

            try
            {
                // Read before any remote call, so a task whose settings are not SharePoint
                // settings fails here, before any provider is requested.
                var siteExternalSourceId = taskDetails.SiteExternalSourceId;

                var featureHelper = _featureHelperFactory(task.Guid);
                var documentLibraryFeatureHelper = _documentLibraryFeatureHelperFactory(task.Guid);
                var listFeatureHelper = _listFeatureHelperFactory(task.Guid);
                // Providers are requested before the version check, so these server calls are made
                // even when the server later turns out to be too old.
                var (stageProvider, storageProvider) = await featureHelper.GetDefaultProvidersAsync(task.AdditionalProperties, selridorRestService, task.CancellationSource.Token);
                if (await IsServerCompatibleAsync(featureHelper, selridorRestService, taskDetails.CancellationSource.Token) == false)
                {
                    // Caught by the general handler below, so an old server ends as a FAILED task
                    // rather than a propagated error.
                    throw new Exception($"Agent could not execute this task. Current server version is too old. Minimal version is {ServerCompabilityVersion}");
                }

                using (var graphProvider = _graphFactory(featureHelper.Logger, taskDetails.MsGraphConfig))
                {
                    var sharePointProvider = await _sharePointProviderAsyncFactory(featureHelper.Logger, graphProvider, taskDetails.MsGraphConfig, configuration, task.CancellationSource.Token);
                    // The SharePoint provider is disposed asynchronously, and before the Graph
                    // provider it was built from.
                    await using (sharePointProvider)
                    {
                        // Keyed by the task and feature ids from the Graph config; only the
                        // document library backup below uses it.
                        var httpMessageHandler = _httpMessageHandlerFactory(taskDetails.MsGraphConfig.TaskId, taskDetails.MsGraphConfig.FeatureId);
                        var site = await sharePointProvider.GetSiteByIdAsync(siteExternalSourceId);
                        // A missing site aborts the run through the general catch, which marks the
                        // task FAILED.
                        if (site == null) throw new SiteNotFoundException(siteExternalSourceId);

                        // 'sharepoint' names the container under the 'office365' directory that
                        // holds every item this run backs up.
                        var restoreContainer = await RestoreContainerAsync(featureHelper, selridorRestService, taskDetails, "sharepoint");
                        // A container marked deleted is revived by a patch that keeps its external
                        // source id, and the returned object replaces the local copy so later
                        // steps see the updated container.
                        if (restoreContainer.Deleted)
                        {
                            var patchRequest = new ProtectedObjectsPatchRequest
                            {
                                Deleted = false,
                                ExternalSourceId = restoreContainer.ExternalSourceId
                            };

                            restoreContainer = await featureHelper.UpdateContainerAsync(taskDetails, restoreContainer.Guid, patchRequest);
                        }

                        // The site itself is backed up before any of its contents.
                        var siteBackup = new Features.Sharepoint.SiteBackupFeature(graphProvider.GraphClient, selridorRestService, sharePointProvider, featureHelper);
                        await siteBackup.BackupSiteAsync(site, taskDetails);

                        // Personal sites are detected by the substring 'personal' anywhere in the
                        // web URL; for them the page library step is skipped.
                        if (!IsPersonalSite(site))
                        {
                            var pageLibraryBackupFeature = new PageLibraryBackupFeature(selridorRestService, sharePointProvider, stageProvider, storageProvider, featureHelper);
                            await pageLibraryBackupFeature.BackupPagesAsync(site, taskDetails, restoreContainer);
                        }

                        // The drive item provider is scoped to the site's SharePoint drive and is
                        // disposed right after the list backup and the summary.
                        using (var driveItemProvider = _driveItemProviderFactory(featureHelper.Logger, graphProvider, taskDetails.MsGraphConfig, taskDetails.SiteExternalSourceId, Office365.DTO.Exchange.Enum.WellKnownDriveName.SharePoint))
                        {
                            var documentLibraryBackupFeature = new DocumentLibraryBackupFeature(driveItemProvider, graphProvider.GraphClient, selridorRestService, stageProvider, storageProvider, featureHelper, documentLibraryFeatureHelper);
                            await documentLibraryBackupFeature.BackupDocumentLibrariesAsync(httpMessageHandler, site, taskDetails, restoreContainer);

                            var listBackupFeature = new ListBackupFeature(graphProvider.GraphClient, selridorRestService, sharePointProvider, stageProvider, storageProvider, featureHelper, listFeatureHelper);
                            await listBackupFeature.BackupListsAsync(taskDetails, site, restoreContainer);

                            // Reached only when every step above succeeds; a failure in any of
                            // them skips the summary.
                            await featureHelper.SetTaskSummaryAsync(task);
                        }
                    }
                }
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, instead of being recorded as an
                // ordinary failure.
                throw;
            }
            catch (Exception ex)
            {
                // State is the task's own state object, since assigning a member through the
                // property compiles only for a reference type. Message is cleared, so details of
                // the error go only to the log.
                taskDetails.State.StateType = TaskStateType.FAILED;
                taskDetails.State.Message = string.Empty;

                Logger.FatalWithSource(ex, "has thrown an exception");
            }
        }

        private static bool IsPersonalSite(Site site) => site.WebUrl.Contains("personal");
        private static bool IsAdminSite(Site site) => site.WebUrl.Contains("admin");

        /// <summary>
        /// Parses the first two dot-separated parts as major and minor. For example, '3.20.1' gives
        /// 3.20 &gt;= 3.18 and returns true, while '3.9' gives 3.9 &lt; 3.18 because Version
        /// compares numbers, not text. A value such as 'abc' or '3' fails parsing or indexing, is
        /// logged and returns false. Split runs outside the try, so a null version string throws to
        /// the caller.
        /// </summary>
        private static async Task<bool> IsServerCompatibleAsync(FeatureHelper featureHelper, IPublicSelridorRestService service, CancellationToken? cancellationToken = default)
        {
            var serverVersion = await service.GetServerVersionAsync(cancellationToken);
            var versionTable = serverVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                var major = int.Parse(versionTable[0]);
                var minor = int.Parse(versionTable[1]);

                return new Version(major, minor) >= ServerCompabilityVersion;
            }
            catch
            {
                featureHelper.Logger.Error("The SELRIDOR server has returned version in invalid format. Current value is {serverVersion}", serverVersion);
            }

            return false;
        }

        /// <summary>
        /// Finds or creates the two-level container office365/&lt;featureName&gt; under the site's
        /// root directory and returns the inner one. Each level is first looked up by exact name
        /// and is created, stamped with the current Unix time in milliseconds, only when absent. A
        /// failed creation is logged as fatal and throws ServerException.
        /// </summary>
        private async Task<ProtectedObjectDetails> RestoreContainerAsync(FeatureHelper featureHelper, IPublicSelridorRestService selridorRestService, SharePointTaskDetails task, string featureName)
        {
            ProtectedObjectDetails backupItem = null;

            // If several children share the name, the first one listed is used.
            var rootPo = selridorRestService.GetRootDirectoryChildren(task.SiteGuid, TaskType.SITE).FirstOrDefault(po => po.Name == "office365");

            if (rootPo == null)
            {
                var md365Root = selridorRestService.GetRootDirectory(task.SiteGuid, TaskType.SITE);
                rootPo = featureHelper.CreateContainer(task, md365Root, "office365", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), FileType.DIRECTORY);
                if (rootPo == null)
                {
                    featureHelper.Logger.Fatal("{FileType} '{CloudName}', path '{Path}', action '{Office365ChangeType}' status failed", FileType.DIRECTORY, "office365", md365Root.Path, Office365ChangeType.Add);
                    throw new ServerException($"Could not create 'office365' {FileType.DIRECTORY}");
                }
                featureHelper.Logger.Information("{FileTypeDIRECTORY} '{cloudName}', path '{rootPath}', action '{Office365ChangeTypeAdd}' status succeeded", FileType.DIRECTORY, rootPo.Name, md365Root.Path, Office365ChangeType.Add);
            }

            // Looked up asynchronously among the root container's children; the first exact name
            // match wins, so an existing container is reused rather than duplicated.
            backupItem = await selridorRestService.GetProtectedObjectChildrenAsync(rootPo.Guid).FirstOrDefaultAsync(po => po.Name == featureName);

            if (backupItem != null)
            {
                return backupItem;
            }

            backupItem = featureHelper.CreateContainer(task, rootPo, featureName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), FileType.DIRECTORY);
            if (backupItem == null)
            {
                featureHelper.Logger.Fatal("{FileType} '{featureName}', path '{Path}', action '{Office365ChangeType}' status failed", FileType.DIRECTORY, featureName, rootPo.Path, Office365ChangeType.Add);
                throw new ServerException($"Could not create '{featureName}' {FileType.DIRECTORY}");
            }

            return backupItem;
        }
    }
}
