/*
 * Streams SharePoint sites from Selridor one page at a time through the shared REST client,
 * yielding each site as soon as its page arrives. Each request starts at the next offset, in steps
 * of 25. The stream ends on a short page or an error response, except for one error code, which
 * becomes a task cancellation exception.
 */
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Extensions;
using JalveBex.Core.SelridorRestCommunication.RequestHandlers;
using static JalveBex.Core.SelridorRestCommunication.RestClient;
using JalveBex.Core.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using JalveBex.Core.Infrastructure.Exceptions;

namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// REST service used for communication with Selridor
    /// </summary>
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        public delegate ISelridorRestService Factory(string taskId, string featureId);

        /// <summary>
        /// The sequence is lazy, so no request is sent until enumeration starts;
        /// EnumeratorCancellation passes the caller's token to each request.
        /// </summary>
        async IAsyncEnumerable<SharePointSiteResponse> IUnprotectedObjects.GetSharePointSitesAsync(int? count, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Counts the sites already requested; FirstResult is one-based, so the first page
            // starts at 1 and the next at 26.
            uint lastSiteId = 0;
            while (true)
            {
                var urlBuilder = new UrlBuilder("agent/protected-entity/site");
                urlBuilder.AddParam(QueryStringKey.FirstResult, (lastSiteId + 1).ToString());
                urlBuilder.AddParam(QueryStringKey.MaxResults, 25u.ToString());

                RestResponseObject<IEnumerable<SharePointSiteResponse>> response
                    = await _restClient.SendRequestWithRestResponseAsync<object, IEnumerable<SharePointSiteResponse>>(urlBuilder.Build(), HttpMethod.Get, null, null, true, cancellationToken);

                // Missing content or a non-zero error code ends the sequence, and sites yielded
                // earlier stay delivered.
                if (response?.Content is null || response.ErrorCode != 0)
                {
                    if (response?.ErrorCode == -17005)
                    {
                        throw new SelridorTaskCanceledException();
                    }
                    else
                    {
                        yield break;
                    }
                }

                foreach (var site in response.Content)
                {
                    yield return site;
                }

                lastSiteId += 25;

                // Only a full page of 25 leads to another request; if the total is a multiple of
                // 25, one more request returns an empty page and stops.
                if (response.Content.OrEmptyIfNull().Count() != 25)
                {
                    yield break;
                }
            }
        }
    }
}
