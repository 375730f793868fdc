/*
 * Streams the attachments of one calendar event in a user's mailbox from Microsoft Graph, one page
 * at a time, and hands each attachment to the caller as it arrives. Every request to Graph is
 * wrapped in Start and Stop calls on a shared TransferTimeHandler, so network time is measured
 * separately from the time the caller spends consuming items.
 */
using System.Runtime.CompilerServices;

using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;

using Microsoft.Graph;

using Serilog;

namespace JalveBex.Core.Office365.Providers {

    /// <summary>
    /// Attachment entities are read through the Graph client supplied by the injected graph
    /// provider, with logging taken from the ExchangeProvider base.
    /// </summary>
    public class AttachmentProvider : ExchangeProvider<Attachment>, IAttachmentProvider {
        #region Private Members

        private readonly IMSGraphProvider _graphProvider;

        /// <summary>
        /// Supplied by the caller and possibly shared, so the timing it records spans every
        /// provider that uses the same instance.
        /// </summary>
        private TransferTimeHandler TransferTimeHandler { get; }
        #endregion

        #region Public Properties

        public SynchronizationToken SynchronizationToken { get; }

        #endregion

        #region Delegates

        /// <summary>
        /// Takes the same arguments as the constructor, so a container can build a provider with a
        /// per-call logger, timer and Graph provider.
        /// </summary>
        public delegate IAttachmentProvider Factory(ILogger logger, TransferTimeHandler transferTimeHandler, IMSGraphProvider graphProvider);
        #endregion

        #region Constructor

        public AttachmentProvider(
            ILogger logger,
            TransferTimeHandler transferTimeHandler,
            IMSGraphProvider graphProvider) : base(logger) {

            // Each provider instance gets its own new token; none is passed in.
            SynchronizationToken = new();

            TransferTimeHandler = transferTimeHandler;
            _graphProvider = graphProvider;
        }

        #endregion

        #region Public Methods

        public Task<Attachment> CreateAsync(string userId, string parentFolderId, string displayName, IDictionary<string, object> additionalData = null, CancellationToken token = default) {

            throw new NotImplementedException();
        }

        public Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = null) {

            throw new NotImplementedException();
        }

        /// <summary>
        /// Because this is an async iterator, the argument checks and the first request run only
        /// when enumeration starts, not when the method is called. The parentFolderId is used as an
        /// event id, so it must identify an event, not a folder.
        /// </summary>
        public async IAsyncEnumerable<Attachment> GetChildrenAsync(string userId, string parentFolderId, IDictionary<string, object> additionalData = null, CancellationToken? token = null) {

            //Throw exception if a parameter is invalid
            userId.ThrowIfNullOrWhiteSpace(name: nameof(userId));
            parentFolderId.ThrowIfNullOrWhiteSpace(name: nameof(parentFolderId));

            //Log information
            Logger.Debug("Method: {@MethodName}", nameof(GetChildrenAsync));
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(userId), userId);
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(parentFolderId), parentFolderId);
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(additionalData), additionalData);

            //Get all attachments of the parent folder
            IEventAttachmentsCollectionPage response;
            // The finally block stops the timer even when the request throws or is cancelled, so
            // the handler is never left running.
            try {
                TransferTimeHandler.Start();
                response = await _graphProvider.GraphClient
                                               .Users[userId]
                                               .Events[parentFolderId]
                                               .Attachments
                                               .Request()
                                               .GetAsync(token ?? CancellationToken.None);
            } finally {
                TransferTimeHandler.Stop();
            }

            //Iterate at the current page and react on every attachment, which occure
            foreach (var attachment in response.CurrentPage) {
                yield return attachment;
            }

            //Iterate through all attachment
            //If a page break occure is still a next attachment page, so iterate the nextpage, too
            while (response.NextPageRequest != null) {
                try {
                    TransferTimeHandler.Start();
                    response = await response.NextPageRequest
                                             .GetAsync(CancellationToken.None);
                } finally {
                    TransferTimeHandler.Stop();
                }

                //Iterate at the current page and react on every attachment, which occure
                foreach (var attachment in response.CurrentPage) {
                    yield return attachment;
                }
            }
        }

        public Task<Attachment> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null, CancellationToken? token = null) {

            throw new NotImplementedException();
        }

        public IAsyncEnumerable<Attachment> GetIncrementalChangesAsync(string userId, string parentFolderId, Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null, CancellationToken? token = null) {

            throw new NotImplementedException();
        }

        public Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = null) {

            throw new NotImplementedException();
        }

        public Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null) {

            throw new NotImplementedException();
        }

        #endregion

        #region IDisposable Support

        public void Dispose() {
        }

        #endregion
    }
}
