/*
 * Lists Microsoft Graph subsites under a parent site and collects every SharePoint site of a
 * tenant for a cloud task. GetChildrenAsync streams subsites page by page by following Graph's
 * NextPageRequest chain until none is left. GetAllSitesForTenantAsync builds a SharePoint context
 * from the task's Graph configuration and hands it to a SharePoint provider made by the injected
 * factory. It then gathers that provider's site stream into a list before the context is disposed.
 * The injected factories, graph provider and error handler are shared by all calls on one
 * instance.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;

using Serilog;
using PnP.Core.Services;

using Microsoft.Graph;

using JalveBex.Core.Infrastructure.Extensions;

using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Graph;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Tasks;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.Providers
{
    /// <summary>
    /// The logger passed to the constructor goes to the base class and is used here through its
    /// Logger property.
    /// </summary>
    public sealed class SiteProvider : ExchangeProvider<Microsoft.Graph.Site>, ISiteProvider
    {
        /// <summary>
        /// Supplies the Graph client for GetChildrenAsync, while GetAllSitesForTenantAsync uses the
        /// graph provider passed in by its caller instead.
        /// </summary>
        private readonly IMSGraphProvider _graphProvider;
        /// <summary>
        /// Called once per GetAllSitesForTenantAsync call, each time with a newly created
        /// SharePoint context.
        /// </summary>
        private readonly SharePointProvider.SharePointProvider.Factory _sharePointProviderFactory;
        private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;
        /// <summary>
        /// Passed on to each SharePoint provider built by the factory.
        /// </summary>
        private readonly ErrorHandler _errorHandler;

        public SiteProvider(
            ILogger logger,
            SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
            SharePointProvider.SharePointProvider.Factory sharePointProvider,
            IMSGraphProvider msGraphProvider,
            ErrorHandler errorHandler) : base(logger)
        {
            _sharePointProviderFactory = sharePointProvider;
            _graphProvider = msGraphProvider;
            _errorHandler = errorHandler;
            _createSharePointContextFactory = createSharePointContextFactory;
        }

        public delegate ISiteProvider Factory(ILogger logger, IMSGraphProvider msGraphProvider, ErrorHandler errorHandler);

        public SynchronizationToken SynchronizationToken { get; set; }

        public Task<Microsoft.Graph.Site> CreateAsync(string userId, string parentFolderId, string displayName, IDictionary<string, object> additionalData = null, CancellationToken token = default) => throw new NotImplementedException();

        public Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default) => throw new NotImplementedException();

        public async IAsyncEnumerable<Microsoft.Graph.Site> GetChildrenAsync(string userId, string parentFolderId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
        {
            Logger.Debug("Method: {@MethodName}, Parameter: {@ParameterName}, Value: {@ParameterValue}", nameof(GetChildrenAsync), nameof(parentFolderId), parentFolderId);
            // Because this is an async iterator, the check runs on the first MoveNextAsync, not
            // when the method is called, so a blank id fails only once enumeration starts.
            parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

            ISiteSitesCollectionRequest siteSitesCollectionRequest = _graphProvider.GraphClient.Sites[parentFolderId].Sites.Request();

            // A null token is replaced by CancellationToken.None, so the request cannot be
            // cancelled in that case.
            ISiteSitesCollectionPage siteSitesCollectionPage = await siteSitesCollectionRequest.GetAsync(token ?? CancellationToken.None);

            foreach (Microsoft.Graph.Site site in siteSitesCollectionPage.CurrentPage)
            {
                yield return site;
            }

            // Pages load lazily: the next request is sent only after the consumer has read every
            // site of the current page. If Graph splits the subsites into three pages, there are
            // three GetAsync calls in total, the second and third made through NextPageRequest.
            while (siteSitesCollectionPage.NextPageRequest is not null)
            {
                siteSitesCollectionPage = await siteSitesCollectionPage.NextPageRequest.GetAsync(token ?? CancellationToken.None);

                foreach (Microsoft.Graph.Site site in siteSitesCollectionPage.CurrentPage)
                {
                    yield return site;
                }
            }
        }

        public Task<Microsoft.Graph.Site> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null, CancellationToken? token = default) => throw new NotImplementedException();

        public IAsyncEnumerable<Microsoft.Graph.Site> GetIncrementalChangesAsync(string userId, string parentFolderId, Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null, CancellationToken? token = default) => throw new NotImplementedException();

        public Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default) => throw new NotImplementedException();

        public Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null) => throw new NotImplementedException();

        /// <summary>
        ///     Scan Sites for tenant
        /// </summary>
        /// <returns>A list of sites</returns>
        public async Task<IList<SharePointSiteEntity>> GetAllSitesForTenantAsync(IMSGraphProvider graphProvider, ICloudTask task)
        {
            // Fails fast before any context is built, because the context factory needs the Graph
            // configuration.
            ArgumentNullException.ThrowIfNull(task.GraphConfig);
            Logger.Debug("Method: {@MethodName}", nameof(GetAllSitesForTenantAsync));

            // await using disposes the context when this method finishes, whether it returns or
            // throws.
            await using SharePointContext sharePointContext = await _createSharePointContextFactory(
                null,
                Logger,
                graphProvider.GraphClient,
                task.GraphConfig!,
                task.CancellationSource.Token);

            // The site stream is read to the end here, so the whole enumeration runs while the
            // context is still alive. Returning the lazy stream instead would let callers
            // enumerate after the context is disposed.
            return await _sharePointProviderFactory(sharePointContext, Logger, graphProvider, _errorHandler)
                .GetSitesAsync(task.CancellationSource.Token)
                .ToListAsync();
        }

        public void Dispose()
        {
        }
    }
}
