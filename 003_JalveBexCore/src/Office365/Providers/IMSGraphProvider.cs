using System.Net.Http;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers
{
    using System;
    using System.Collections.Generic;

    using System.Threading;
    using System.Threading.Tasks;


    /// <summary>
    /// Microsoft Graph provider
    /// </summary>
    public interface IMSGraphProvider : IDisposable
    {
        /// <summary>
        /// Exposes the HTTP handler beneath the Graph clients so other clients can send requests
        /// through the same pipeline.
        /// </summary>
        public HttpMessageHandler MessageHandler { get; }

        /// <summary>
        /// Client for the stable Graph endpoint; BetaGraphClient targets the beta endpoint for
        /// calls not yet in the stable one.
        /// </summary>
        public GraphServiceClient GraphClient { get; }
        public GraphServiceClient BetaGraphClient { get; }

        /// <summary>
        /// Gets a list of users in AD.
        /// </summary>
        /// <returns>List of users.</returns>
        /// <exception cref="System.ArgumentNullException">Throws no email, tenant or clientid</exception>
        public Task<List<User>> GetUsersListAsync();

        /// <summary>
        /// Gets a user using id or email, if the id is null, the email is used.
        /// </summary>
        /// <param name="id">Id in Microsoft</param>
        /// <param name="email">Email.</param>
        /// <returns>User found in Microsoft Graph</returns>
        public Task<User> GetUserByIdAsync(string id, string email);

        /// <summary>
        /// Send a list of batched request to Microsoft Graph for Get operations.
        /// </summary>
        /// <typeparam name="TResponse">Response expected for the graph call in the list of request.</typeparam>
        /// <param name="batchRequests"> Collection of request to batch.</param>
        /// <returns>List of responses for each batched requests.</returns>
        Task<List<BatchResponse<TResponse>>> BatchGet<TResponse>(List<BatchRequest> batchRequests, CancellationToken cancellationToken);

        /// <summary>
        /// The client of the stable endpoint, for requests made from a URL that Graph gave.
        /// </summary>
        public IBaseClient Client { get; }

        /// <summary>
        /// The first page of a channel's messages by their changes (messages/delta), top messages a page;
        /// the last page carries the delta link.
        /// </summary>
        Task<IChannelMessagesCollectionPage> GetChannelMessagesPageFirstAsync(string teamId, string channelId, int top,
            CancellationToken cancellationToken);

        /// <summary>
        /// The first page of the replies to a channel message (top a page, when given).
        /// </summary>
        Task<IChatMessageRepliesCollectionPage> GetChatMessageRepliesCollectionPageAsync(string teamId, string channelId,
            string messageId, int? top, CancellationToken cancellationToken);
    }
}
