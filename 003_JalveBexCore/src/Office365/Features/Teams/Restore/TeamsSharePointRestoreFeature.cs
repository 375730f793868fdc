/*
 * Restores a team's SharePoint content once the team site is known. It opens a SharePoint context
 * for the site URL, then builds a provider and a SharePoint cloud task from the teams task. Lists
 * are restored first and the page library second, with both sharing one stage provider. The
 * context is disposed in a finally block, and exceptions from either restore propagate to the
 * caller.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using static JalveBex.Core.Office365.Infrastructure.SharePointContext;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams.Restore
{
    public class TeamsSharePointRestoreFeature : TeamsFeature
    {
        private readonly SharePointProvider.Factory _sharePointProviderFactory;
        private readonly CreateSharePointContextFactoryAsync _createSharePointContextFactory;

        public TeamsSharePointRestoreFeature(CreateSharePointContextFactoryAsync createSharePointContextFactory, IMSGraphProvider graphProvider, IPublicCloudRestService cloudService, FeatureHelper featureHelper, SharePointProvider.Factory sharePointProviderFactory)
            : base(graphProvider, cloudService, featureHelper)
        {
            _sharePointProviderFactory = sharePointProviderFactory;
            _createSharePointContextFactory = createSharePointContextFactory;
        }

        public async Task RestoreSharePointAsync(ITeamsCloudTask teamsTask, Configuration configuration, Site teamSite)
        {
            // Created from the teams task before any validation, and disposed when the method
            // exits on any path.
            using var stageProvider = FeatureHelper.GetStageProvider(teamsTask);

            // A missing TeamId only logs a warning; the run continues.
            if (string.IsNullOrWhiteSpace(teamsTask.TeamId))
            {
                FeatureHelper.Logger.WarningWithSource("TeamId is null or empty", nameof(TeamsSharePointRestoreFeature), nameof(RestoreSharePointAsync));
            }

            // GraphConfig is needed to create the context; failing here leaves only the stage
            // provider to dispose.
            ArgumentNullException.ThrowIfNull(teamsTask.GraphConfig);

            // The context is created before the try, so a failure here has no context to dispose.
            var sharePointContext = await _createSharePointContextFactory(teamSite.WebUrl!, FeatureHelper.Logger, GraphProvider.GraphClient, teamsTask.GraphConfig, teamsTask.CancellationSource.Token);

            try
            {
                var sharePointProvider = _sharePointProviderFactory(sharePointContext, FeatureHelper.Logger, GraphProvider, FeatureHelper.ErrorHandler);

                var sharepointTask = TeamsFeatureHelper.CreateSharePointCloudTask(teamsTask, FeatureHelper, teamSite);

                var listRestoreFeature =
                    new ListRestoreFeature(sharePointProvider, GraphProvider.GraphClient, CloudService, stageProvider, FeatureHelper, configuration, true);

                // Lists are restored before pages, so if the list restore throws, the page library
                // is not attempted.
                await listRestoreFeature.RestoreListsAsync(sharepointTask);

                var pageLibraryRestoreFeature =
                    new PageLibraryRestoreFeature(sharePointContext, sharePointProvider, CloudService, stageProvider, FeatureHelper, FeatureHelper.Configuration!, true);

                await pageLibraryRestoreFeature.RestorePagesAsync(sharepointTask);
            }
            finally
            {
                if (sharePointContext != null)
                {
                    await sharePointContext.DisposeAsync();
                }
            }
        }
    }
}
