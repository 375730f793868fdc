/*
 * Backs up the team's SharePoint site. It finds the team's site and builds a SharePoint view of
 * the task, a SharePoint context and the providers the site features need. It then runs the list,
 * page and document library backups at the same time. Lists and pages go under the team's root
 * container, and document libraries under the team's files container. The context and the drive
 * item provider are disposed only after all three finish.
 */
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

/// <summary>
/// The team site's part of a team backup, as the SharePoint backup does a site: its lists and pages
/// under the team's container, its document libraries (the channels' files) under the team's files
/// container.
/// </summary>
public sealed class TeamsSharePointBackupFeature(IMSGraphProvider graphProvider, IPublicCloudRestService restService,
    FeatureHelper featureHelper, IStageProvider stageProvider,
    SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
    SharePointProvider.Factory sharePointProviderFactory,
    DriveItemProvider.Factory driveItemProviderFactory,
    DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory)
    : BackupFeatureBase(stageProvider, featureHelper, restService)
{
    public async Task BackupSharePointAsync(ITeamsCloudTask cloudTask, ProtectedObjectDetails teamsRootContainer,
        FeatureHelper featureHelper, ITaskProgressSender taskProgressSender, ProtectedObjectDetails teamsFileContainer)
    {
        // GraphConfig is passed to both the context and the drive item provider, so a missing one
        // fails here before any call is made.
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
        var token = cloudTask.CancellationSource.Token;
        // A team with no site found fails with SiteNotFoundException before anything is backed up.
        var site = await TeamsFeatureHelper.GetTeamSite(cloudTask.TeamId, graphProvider, featureHelper, token)
                   ?? throw new SiteNotFoundException();
        var sharePointTask = cloudTask.CreateSharePointCloudTask(featureHelper, site);

        await using var sharePointContext = await createSharePointContextFactory(site.WebUrl, featureHelper.Logger,
            graphProvider.GraphClient, cloudTask.GraphConfig, token);
        // The site found above is set on the context before the provider and the page feature
        // receive it.
        sharePointContext.Site = site;
        var sharePointProvider = sharePointProviderFactory(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler);
        var documentLibraryFeatureHelper = documentLibraryFeatureHelperFactory(cloudTask.Guid, cloudTask.FeatureId,
            featureHelper.ErrorHandler, taskProgressSender, featureHelper.ActorMaterializer);
        using var driveItemProvider = driveItemProviderFactory(featureHelper.Logger, graphProvider, featureHelper.ErrorHandler,
            cloudTask.GraphConfig, site.Id, WellKnownDriveName.SharePoint);

        // The three backups are started without awaiting, so they run concurrently and share the
        // same feature helper, context and providers.
        var lists = new ListBackupFeature(_restService, sharePointProvider, _stageProvider, featureHelper)
            .BackupListsAsync(sharePointTask, site, teamsRootContainer);
        var pages = new PageLibraryBackupFeature(sharePointContext, _restService, _stageProvider, featureHelper)
            .BackupPagesAsync(site, sharePointTask, teamsRootContainer);
        var documentLibraries = new DocumentLibraryBackupFeature(driveItemProvider, graphProvider.GraphClient, sharePointProvider,
                _restService, _stageProvider, featureHelper, documentLibraryFeatureHelper)
            .BackupDocumentLibrariesAsync(graphProvider.MessageHandler, site, sharePointTask, teamsFileContainer);
        // WhenAll waits for all three even when one fails and then throws that failure, so the
        // context and the drive item provider are not disposed while a backup still runs.
        await Task.WhenAll(lists, pages, documentLibraries);
    }
}
