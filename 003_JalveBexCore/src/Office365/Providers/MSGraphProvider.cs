/*
 * Wraps a throttling HTTP provider in two Graph SDK clients, one for v1.0 and one for beta, and
 * offers Teams channel message paging, user lookup and batched GET requests on top of them. User
 * lookups go through the beta client, while message and batch calls use the v1.0 client. BatchGet
 * turns caller records into a single Graph batch POST and maps each sub-response to a
 * BatchResponse carrying a status. Dispose disposes the throttling provider that both clients send
 * through.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Providers.Throttling;
using Serilog;
using Microsoft.Graph;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace JalveBex.Core.Office365.Providers
{
    public class MSGraphProvider : IMSGraphProvider, IDisposable
    {
        public delegate IMSGraphProvider GraphFactory(ILogger logger, MSGraphConfig graphConfiguration, Configuration configuration, int? maxRunningRequests = null);

        private readonly ThrottlingHttpProvider _throttlingHttpProvider;
        private const string betaUrl = "https://graph.microsoft.com/beta";


        public HttpMessageHandler MessageHandler => _throttlingHttpProvider.MessageHandler;

        public GraphServiceClient GraphClient { get; }
        public GraphServiceClient BetaGraphClient { get; }
        public IBaseClient Client => GraphClient;

        public MSGraphProvider(ThrottlingHttpProvider throttlingHttpProvider)
        {
            _throttlingHttpProvider = throttlingHttpProvider;
            // Both clients are built on the same HttpClient, so throttling covers v1.0 and beta
            // calls together.
            GraphClient = new GraphServiceClient(_throttlingHttpProvider.HttpClient, "https://graph.microsoft.com/v1.0");
            BetaGraphClient = new GraphServiceClient(_throttlingHttpProvider.HttpClient, betaUrl);
        }

        public virtual void Dispose()
        {
            _throttlingHttpProvider.Dispose();
        }

        public Task<IChannelMessagesCollectionPage> GetChannelMessagesPageFirstAsync(string teamId, string channelId, int top,
            CancellationToken cancellationToken)
        {
            var messages = GraphClient.Teams[teamId].Channels[channelId].Messages;
            // Appends "delta" to the channel messages URL, so the first page comes from the delta
            // query; top sets its page size.
            return new MessagesCollectionRequestBuilder(messages.AppendSegmentToRequestUrl("delta"), GraphClient).Request()
                .Top(top)
                .GetAsync(cancellationToken);
        }

        public Task<IChatMessageRepliesCollectionPage> GetChatMessageRepliesCollectionPageAsync(string teamId, string channelId,
            string messageId, int? top, CancellationToken cancellationToken)
        {
            var request = GraphClient.Teams[teamId].Channels[channelId].Messages[messageId].Replies.Request();
            // With a null top, no $top option is added and the service picks the page size.
            return (top == null ? request : request.Top(top.Value)).GetAsync(cancellationToken);
        }

        public async Task<User> GetUserByIdAsync(string id, string email)
        {
            // Only a missing id is rejected here; email is never used for the lookup itself.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException(nameof(id));

            User user = null;
            try
            {
                // Any exception from this direct request, not only a missing user, sends control
                // to the full-list fallback below.
                user = await BetaGraphClient.Users[id].Request().GetAsync();
            }
            catch
            {
                // GetUserById не находит всех пользователей. Поэтому если не получается, запрашиваем весь список.
                foreach (var candidate in await GetUsersListAsync())
                {
                    if (candidate.Id == id)
                    {
                        user = candidate;
                        break;
                    }
                }
            }

            // A null from either path becomes UserNotFoundException, which is the only place email
            // is used.
            return user ?? throw new UserNotFoundException(email, id);
        }

        public async Task<List<User>> GetUsersListAsync()
        {
            List<User> usersList = new();
            var usersPage = await BetaGraphClient.Users.Request().GetAsync();
            usersList.AddRange(usersPage);
            // Follows NextPageRequest until the service returns none, so every page is loaded into
            // memory.
            while (usersPage.NextPageRequest != null)
            {
                usersPage = await usersPage.NextPageRequest.GetAsync();
                usersList.AddRange(usersPage);
            }
            return usersList;
        }

        public async Task<List<BatchResponse<TResponse>>> BatchGet<TResponse>(List<BatchRequest> batchRequests, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(batchRequests);

            var batchRequest = new BatchRequestContent(batchRequests.Select(s =>
            {
                Uri url = new(s.Url, UriKind.RelativeOrAbsolute);
                if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps)
                    url = new Uri(GraphClient.BaseUrl + s.Url);

                return new BatchRequestStep(
                    s.Id,
                    new HttpRequestMessage(HttpMethod.Get, url),
                    s.DependsOn is null ? null : new() { s.DependsOn }
                );
            }).ToArray());

            var batchResponse = await GraphClient.Batch.Request().PostAsync(batchRequest, cancellationToken);

            // Sub-responses are awaited one after another and keyed by the step id, not matched to
            // the input list by position.
            return await (await batchResponse.GetResponsesAsync()).ToAsyncEnumerable()
                .SelectAwait(async s =>
                {
                    try
                    {
                        if (!s.Value.IsSuccessStatusCode)
                        {
                            // A 404 is reported as NotFound, and any other non-success status as
                            // Failed; both carry a default value.
                            if (s.Value.StatusCode == HttpStatusCode.NotFound)
                                return new BatchResponse<TResponse>(s.Key, BatchResponseStatus.NotFound, default);
                            else
                            {
                                await s.Value.Content.ReadAsStringAsync(cancellationToken);
                                return new BatchResponse<TResponse>(s.Key, BatchResponseStatus.Failed, default);
                            }
                        }
                        TResponse value;
                        try
                        {
                            // A response that cannot be deserialized to TResponse yields Failed
                            // instead of failing the whole batch.
                            value = await batchResponse.ResponseHandler.HandleResponse<TResponse>(s.Value);
                        }
                        catch
                        {
                            return new BatchResponse<TResponse>(s.Key, BatchResponseStatus.Failed, default);
                        }

                        return new BatchResponse<TResponse>(s.Key, BatchResponseStatus.Success, value);
                    }
                    finally
                    {
                        // The finally block disposes every sub-response message, whichever branch
                        // returned.
                        s.Value.Dispose();
                    }
                })
            .ToListAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Id links a step to its response and to other steps' DependsOn, and Url may be absolute https
    /// or a path under the v1.0 base.
    /// </summary>
    public record BatchRequest(string Id, string Url, string DependsOn = null)
    { }

    /// <summary>
    /// Value holds a deserialized result only when Status is Success.
    /// </summary>
    public record BatchResponse<TResponse>(string Id, BatchResponseStatus Status, TResponse Value)
    { }
}
