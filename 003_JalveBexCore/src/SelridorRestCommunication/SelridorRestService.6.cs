/*
 * Part of a REST service class that pages through server endpoints and fetches site metadata. Both
 * async iterators build each URL with UrlBuilder, send it through the shared _restClient, and
 * yield the items of each page before asking for the next. Paging stops when a page holds fewer
 * items than the requested size. The unprotected-objects stream ends quietly on a failed response,
 * while the versions stream throws; the metadata call decodes a JSON string carried inside the
 * response.
 */
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.Constants;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.DTO.Response.Azure;
using JalveBex.Core.SelridorRestCommunication.DTO.Response.SharePoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Services;
using JalveBex.Infrastructure.Security;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Agent = JalveBex.Infrastructure.Security.Agent;

namespace JalveBex.Core.SelridorRestCommunication
{
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        public async IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjects(IEnumerable<string> types, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The page number is incremented before use, so the first request asks for page 1.
            uint page = 0;
            int size = 25;
            RestResponseObject<IEnumerable<UnprotectedObjectRequest>> response = null;
            // A full page triggers another request: with 60 items the calls return 25, 25 and 10,
            // so there are three calls; with exactly 50 items a third call returns nothing and
            // ends the loop.
            do
            {
                var url = new UrlBuilder(UnprotectedObjects.BaseEndpoint);
                url.AddParam(QueryStringKey.page, (++page).ToString());
                url.AddParam(QueryStringKey.size, size.ToString());
                // The type filter is added only for a non-null, non-empty list, and duplicates are
                // dropped, so ["a","b","a"] becomes "a,b".
                if(types.OrEmptyIfNull().Any())
                {
                    url.AddParam(QueryStringKey.type, String.Join(",", types.Distinct()));
                }
                response = await _restClient.SendRequestWithRestResponseAsync<object, IEnumerable<UnprotectedObjectRequest>>(url.Build(), HttpMethod.Get, cancellationToken: cancellationToken);
                // Null content or a non-zero error code ends the stream without an exception, and
                // items already yielded stay with the caller.
                if(response?.Content is null || response.ErrorCode != 0)
                {
                    yield break;
                }
                foreach (var item in response.Content)
                {
                    yield return item;
                }
            } while(response.Content.OrEmptyIfNull().Count() == size);
        }

        public async Task<SiteMetadata> GetSiteMetadata(string siteId, CancellationToken? cancellationToken = null)
        {
            var url = $"agent/protected-entity/site/{siteId}/metadata";
            var response = await _restClient.SendRequestWithRestResponseAsync<object, SiteSharePointResponse>(url, HttpMethod.Get, null, null, false, cancellationToken);
            // The timeout-cancel code is checked before the null-content check, so a timed-out
            // request raises a cancellation and not SiteNotFoundException.
            if(response?.ErrorCode == (int)SelridorAppErrorCode.CancelRequestTimeOut)
            {
                throw new SelridorTaskCanceledException();
            }
            if(response?.Content is null)
            {
                throw new SiteNotFoundException(siteId);
            }
            // SiteMetadata is itself a JSON string, so it is parsed a second time into the result
            // type.
            var metadata = JsonConvert.DeserializeObject<SiteMetadata>(response?.Content?.SiteMetadata);
            return metadata;
        }

        public async IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetProtectedObjectDetailsWithVersionsPaged(string containerGuid, uint size)
        {
            uint page = 0;
            List<ProtectedObjectDetailsWithVersions> response = new List<ProtectedObjectDetailsWithVersions>();
            do
            {
                var url = new UrlBuilder(ProtectedObjects.BaseEndpoint + '/' + containerGuid + '/' + ProtectedObjects.ChildrenWithVersion);
                url.AddParam(QueryStringKey.size, size.ToString());
                url.AddParam(QueryStringKey.page, (++page).ToString());
                var responseObject = await _restClient.SendRequestWithRestResponseAsync<object, List<ProtectedObjectDetailsWithVersions>>(url.Build(), HttpMethod.Get);
                // Any failed page throws, even after earlier pages were yielded; a null response
                // gives ServerException with error code 0.
                if(responseObject is null || !responseObject.IsSuccess)
                {
                    if(responseObject?.ErrorCode == (int)SelridorAppErrorCode.CancelRequestTimeOut)
                    {
                        throw new SelridorTaskCanceledException();
                    }
                    throw new ServerException(responseObject?.ErrorCode ?? 0, responseObject?.ErrorResponse);
                }
                response = responseObject.Content;
                // The loop goes on only when this page was non-empty and held exactly size items;
                // with size 0 one request is made and the loop stops.
                foreach (var entity in response.OrEmptyIfNull())
                {
                    yield return entity;
                }
            } while(response.OrEmptyIfNull().Any() && response.Count == size);
        }
    }
}
