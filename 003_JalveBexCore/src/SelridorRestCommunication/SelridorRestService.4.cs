/*
 * Reports agent task progress and state to the Selridor server, and reads or sends root-directory,
 * unprotected-object, SharePoint site, group and file-metadata data, all through the shared
 * _restClient. The progress overloads turn object counts into a whole-number percentage and pass
 * it on until SendTaskProgressAsync wraps it in a ProgressDTO and sends it by PUT. On failure,
 * most methods return null, false, an empty list or an empty sequence instead of throwing. Several
 * methods turn a TASK_CANCELLED error code into a SelridorTaskCanceledException. The streaming
 * methods make a single request, receive the full response, and then yield its items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.Constants;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Request.SharePoint;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.SelridorRestCommunication.Mapper;
using JalveBex.Core.Services;
using MimeKit.Utils;
using Serilog;
using StatusCode = JalveBex.Core.SelridorRestCommunication.Enum.StatusCode;

namespace JalveBex.Core.SelridorRestCommunication
{
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        /// <summary>
        /// Send progress of tasks to Selridor Application.
        /// </summary>
        /// <param name="taskGuid">The task's GUID.</param>
        /// <param name="success">Number of success object.</param>
        /// <param name="total">Total object in the task.</param>
        /// <returns></returns>
        public RestResponseObject<ErrorResponse> SendTaskProgress(string taskGuid, int success, int total)
        {
            // The checks run in this order, so a negative count is reported as out of range before
            // the comparison of success with total.
            if (success < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(success));
            }

            if (total < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(total));
            }

            if (success > total)
            {
                throw new ArgumentException("Success cannot be greater than total");
            }

            byte percentage;
            // When success equals total, including 0 of 0, the result is a flat 100, which also
            // keeps the division below from running with a zero total.
            if (success == total)
            {
                percentage = 100;
            }
            else
            {
                // The decimal ratio is floored and never rounded up, so success 1 of total 3 gives
                // 33.33… and sends 33, and 199 of 200 sends 99, not 100.
                percentage = (byte)Math.Floor(((decimal)success / (decimal)total) * (decimal)100.0);
            }

            // Passes the computed byte percentage to the taskGuid/percentage overload, which
            // performs the actual send.
            return SendTaskProgress(taskGuid, percentage);
        }

        /// <summary>
        /// Send progress of tasks to Selridor Application.
        /// </summary>
        /// <param name="token">CancellationToken.</param>
        /// <param name="data">The progress data to send.</param>
        /// <returns></returns>
        public async Task<RestResponseObject<ErrorResponse>> SendTaskProgressAsync(CancellationToken token, DiagnosticData data)
        {
            int progress;
            // Failed objects count as finished, so a task whose objects all fail still reaches
            // 100%.
            int finishedCount = data.Counter.SuccessfulObjects + data.Counter.FailedObjects;

            // Skipped objects are taken out of the target. For example, ObjectCount 10 with 2
            // skipped reaches 100 once success plus failed equals 8. An empty task (0 objects, 0
            // skipped, 0 finished) also lands here and reports 100.
            if (finishedCount == data.Total.ObjectCount - data.Counter.TotalSkippedObjects)
            {
                progress = 100;
            }
            else
            {
                int totalWithoutSkipped = data.Total.ObjectCount;
                // Worked example: ObjectCount 10, skipped 2, success 3, failed 1 gives 4 / (10 −
                // 2) × 100 = 50. The zero check looks only at ObjectCount, so 0 is sent when there
                // are no objects and the first branch did not match.
                progress = totalWithoutSkipped == 0 ? 0 : (byte)Math.Floor(((decimal)finishedCount / (decimal)(totalWithoutSkipped - data.Counter.TotalSkippedObjects)) * (decimal)100.0);
            }

            // Builds the detail payload from totals, skipped counts, per-outcome counters and the
            // delta counter, in the positional order that ProgressDetails expects.
            var details = new ProgressDetails(data.Total.Size, data.Counter.TotalSkippedSize, data.Total.ObjectCount, data.Counter.TotalSkippedObjects, data.Total.DirectoryCount,
                data.Counter.SuccessfulObjects, data.Counter.FailedObjects, data.Counter.ProcessedDirectories, data.DeltaCounter.Size, data.DeltaCounter.SuccessfulObjects);

            Logger.Information("Task progress: {progress}%", progress);
            // The percentage calculated above is logged and then sent together with the details
            // for data.TaskId.
            return await SendTaskProgressAsync(token, data.TaskId, details, progress);
        }

        /// <summary>
        /// Sends task progress to Selridor.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="taskId">GUID of the task.</param>
        /// <param name="data">Additional details for progress</param>
        /// <param name="progress">A value from 0 to 100 representing task's progress in percents.</param>
        /// <returns></returns>
        public async Task<RestResponseObject<ErrorResponse>> SendTaskProgressAsync(CancellationToken token, string taskId, ProgressDetails data, long progress)
        {
            // Stays null if validation fails, the request throws or the client returns nothing.
            // Every exception, including the argument exceptions thrown below, is caught and
            // logged, so callers must check for null rather than catch errors.
            RestResponseObject<ErrorResponse> response = null;
            try
            {
                if (string.IsNullOrWhiteSpace(taskId))
                {
                    throw new ArgumentException($"Field '{nameof(taskId)}' cannot be null, empty or consists only of white-space characters");
                }

                // Values outside 0–100 are rejected. Because the throw happens inside the try, the
                // caller only gets a null result and a log entry.
                if (progress < 0 || progress > 100)
                {
                    throw new ArgumentOutOfRangeException(nameof(progress));
                }

                // The path is the agent-tasks base, then the task id, then the progress segment,
                // joined with '/'.
                string progressEndpoint = AgentTasks.BaseEndpoint + '/' + taskId + '/' + AgentTasks.Progress;

                var progressData = new ProgressDTO
                {
                    Value = progress,
                    Type = "PROGRESS",
                    ProgressDetails = data
                };

                // Sends the DTO by PUT with the type tag "PROGRESS" and the caller's token, so
                // cancellation surfaces as an exception that is logged and swallowed.
                response = await _restClient.SendRequestWithRestResponseAsync<ProgressDTO, ErrorResponse>(progressEndpoint, HttpMethod.Put, progressData, token: token);
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(SendTaskProgressAsync));
            }

            return response;
        }

        public async Task<int> SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken cancellationToken)
        {
            try
            {
                // Unlike the progress method, this does not check taskGuid before building the
                // state endpoint.
                string endpoint = AgentTasks.BaseEndpoint + '/' + taskGuid + '/' + AgentTasks.State;

                // Simple delay for selridor to process the progress data
                // Do not remove it!
                await Task.Delay(TimeSpan.FromSeconds(1));

                // The server's ErrorCode is passed through as is. The one-second wait above does
                // not take cancellationToken, so cancellation applies only to this PUT.
                var response = await _restClient.PutWithErrorResponseAsync<TaskState>(endpoint, state, cancellationToken: cancellationToken);

                if (response != null)
                {
                    return response.ErrorCode;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(SendTaskStateAsync));
            }

            // Reached when the response is null or any exception was caught, so callers receive
            // AGENT_ERROR instead of an exception.
            return (int)StatusCode.AGENT_ERROR;
        }

        /// <summary>
        /// Fetch the root directory of a user.
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="taskType"></param>
        /// <returns></returns> 
        public ProtectedObjectDetails GetRootDirectory(string guid, TaskType taskType = TaskType.USER)
        {
            if (string.IsNullOrWhiteSpace(guid))
            {
                throw new ArgumentException(nameof(guid));
            }

            // Only TaskType.SITE selects the site path. Every other task type, not only USER, uses
            // the tallatixuser path with the user root-directory segment.
            var endpoint = taskType == TaskType.SITE ? $"{Constants.ProtectedEntity.BaseEndpoint}/site/{guid}/{Sites.RootDirectory}" : $"{Constants.ProtectedEntity.BaseEndpoint}/tallatixuser/{guid}/{Users.RootDirectory}";

            // This is a synchronous call with no cancellation token, and the server's cancellation
            // is reported only through the error code checked below.
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, object>(endpoint, HttpMethod.Get);

            // A non-zero error code is treated as failure even when content was returned.
            if (response?.Content == null || response?.ErrorCode != 0)
            {
                // Only a cancellation code is raised as an exception; every other failure,
                // including a null response, returns null.
                if (response?.ErrorCode == (int)StatusCode.TASK_CANCELLED)
                {
                    throw new SelridorTaskCanceledException();
                }

                return null;
            }

            return response.Content;
        }

        /// <summary>
        /// Gets the children of the root directory from SELRIDOR.
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public List<ProtectedObjectDetails> GetRootDirectoryChildren(string guid, TaskType taskType = TaskType.USER)
        {
            if (string.IsNullOrWhiteSpace(guid))
            {
                throw new ArgumentException(nameof(guid));
            }

            var endpoint = taskType == TaskType.SITE ? $"{Constants.ProtectedEntity.BaseEndpoint}/site/{guid}/{Sites.RootDirectory}/{Sites.Children}" : $"{Constants.ProtectedEntity.BaseEndpoint}/tallatixuser/{guid}/{Users.RootDirectory}/{Users.Children}";

            // Created before the request so that failures return an empty list; callers get null
            // from GetRootDirectory but never from this method.
            var list = new List<ProtectedObjectDetails>();

            var response = _restClient.SendRequestWithRestResponse<List<ProtectedObjectDetails>, object>(endpoint, HttpMethod.Get);

            if (response?.Content == null || response?.ErrorCode != 0)
            {
                if (response?.ErrorCode == (int)StatusCode.TASK_CANCELLED)
                {
                    throw new SelridorTaskCanceledException();
                }

                return list;
            }

            return response.Content;
        }

        public async Task<bool> DeleteUnprotectedObjectAsync(IEnumerable<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default)
        {
            string endpoint = $"{Constants.UnprotectedObjects.BaseEndpoint}/{Constants.UnprotectedObjects.Delete}";

            var response = await _restClient.SendRequestWithRestResponseAsync<IEnumerable<UnprotectedObjectRequest>, object>(endpoint, HttpMethod.Post, body, token: cancellationToken);

            // Returns true only when the server reports SUCCESS and also returns a non-null body.
            // A success code with an empty body counts as false.
            return response.ErrorCode == (int)StatusCode.SUCCESS && response.Content != null;
        }

        public async IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(
            IEnumerable<string> types = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var baseUrl = new UrlBuilder(Constants.UnprotectedObjects.BaseEndpoint);

            // The entityType filter is added only when types is non-null. Otherwise the request
            // asks for the unfiltered collection.
            if (types is not null)
            {
                baseUrl.AppendQuery("entityType", types);
            }

            // The whole collection is fetched in one GET before the first item is yielded, so
            // enumeration only starts once the full response has arrived.
            var response = await _restClient.SendRequestWithRestResponseAsync<object, IEnumerable<UnprotectedObjectRequest>>(
                baseUrl.Build(), HttpMethod.Get, token: cancellationToken);

            // A failed call and an empty result look the same to the caller, because both produce
            // a sequence with no items.
            if (response?.Content is null || response.ErrorCode != (int)StatusCode.SUCCESS)
            {
                yield break;
            }

            foreach (var unprotectedObject in response.Content)
            {
                yield return unprotectedObject;
            }
        }

        public async Task<bool> SendUnprotectedObjectsAsync(IEnumerable<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default)
        {
            string endpoint = Constants.UnprotectedObjects.BaseEndpoint;

            var response = await _restClient.SendRequestWithRestResponseAsync<IEnumerable<UnprotectedObjectRequest>, object>(endpoint, HttpMethod.Post, body, token: cancellationToken);

            // Uses the same success rule as the delete call, content present and SUCCESS, but with
            // a null-conditional check on the response.
            return response?.Content != null && response.ErrorCode == (int)StatusCode.SUCCESS;
        }

        public async Task<bool> AddSharePointSiteAsync(SiteSharePointRequest request, CancellationToken cancellationToken = default)
        {
            string endpoint = $"{Constants.ProtectedEntity.BaseEndpoint}/{Constants.ProtectedEntity.Site}/{Sites.Metadata}";

            var response = await _restClient.PostWithErrorResponseAsync(endpoint, request);

            // A cancellation code from the server is raised as SelridorTaskCanceledException rather
            // than returned as false.
            if (response?.ErrorCode == (int)StatusCode.TASK_CANCELLED)
            {
                // This exception is thrown even though the request itself was sent without the
                // caller's cancellationToken.
                throw new SelridorTaskCanceledException();
            }

            // Any code other than SUCCESS, apart from TASK_CANCELLED above, gives false.
            return response != null && response.ErrorCode == (int)StatusCode.SUCCESS;
        }

        public async Task<SiteMetadata> GetSiteMetadataAsync(string siteId, CancellationToken? cancellationToken = default)
        {
            string endpoint = $"{Constants.ProtectedEntity.BaseEndpoint}/{Constants.ProtectedEntity.Site}/{siteId}/{Sites.Metadata}";

            var response = await _restClient.SendRequestWithRestResponseAsync<SiteMetadata>(endpoint, HttpMethod.Get, token: cancellationToken);

            // A null response or any non-success code gives null. Unlike the site add methods,
            // TASK_CANCELLED is not turned into an exception here.
            if (response?.ErrorCode != (int)StatusCode.SUCCESS)
                return null;

            return response.Content;
        }

        /// <summary>
        /// Sends the metadata about the sites (not webs!) to SELRIDOR for later saving in database.
        /// </summary>
        /// <param name="site"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<bool> AddSharePointSitesAsync(IEnumerable<SharePointSiteRequest> site, CancellationToken cancellationToken = default)
        {
            // Posts to the site collection under the protected-entity base, using a literal "site"
            // segment after the Site constant.
            string endpoint = $"{Constants.ProtectedEntity.BaseEndpoint}/{Constants.ProtectedEntity.Site}/site";

            var response = await _restClient.PostWithErrorResponseAsync(endpoint, site);

            // A cancellation code from the server is raised as an exception before the success
            // flag is read.
            if (response?.ErrorCode == (int)StatusCode.TASK_CANCELLED)
            {
                throw new SelridorTaskCanceledException();
            }

            return response.IsSuccess;
        }

        public async IAsyncEnumerable<SharePointSiteResponse> GetSharePointSitesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var baseUrl = new UrlBuilder(Constants.Sites.BaseEndpoint);
            string url = baseUrl.Build();

            // The content is requested as an IAsyncEnumerable, so items are read by await foreach
            // instead of from a finished list.
            var response = await _restClient.SendRequestWithRestResponseAsync<object, IAsyncEnumerable<SharePointSiteResponse>>(url, HttpMethod.Get, token: cancellationToken);

            if (response?.Content == null || response.ErrorCode != (int)StatusCode.SUCCESS)
            {
                yield break;
            }

            await foreach (var groups in response.Content)
            {
                // Checks cancellation before each item is yielded, so a cancelled caller gets an
                // OperationCanceledException partway through the sequence.
                cancellationToken.ThrowIfCancellationRequested();

                yield return groups;
            }
        }

        public async IAsyncEnumerable<SharePointGroupResponse> GetSharePointGroupsAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The groups endpoint is requested without query parameters and follows the same
            // one-request, then-yield pattern as the unprotected-object listing.
            var baseUrl = new UrlBuilder(Groups.BaseEndpoint);

            var response = await _restClient.SendRequestWithRestResponseAsync<object, IEnumerable<SharePointGroupResponse>>(
                baseUrl.Build(), HttpMethod.Get, token: cancellationToken);

            if (response?.Content is null || response.ErrorCode != (int)StatusCode.SUCCESS)
            {
                yield break;
            }

            foreach (var group in response.Content)
            {
                yield return group;
            }
        }

        public async IAsyncEnumerable<FileMetadataResponse> GetItemIdAsync(IEnumerable<FileMetadataRequest> listFileMetadataRequest, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Both query flags are set to "true", asking for the item id and the item metadata in
            // the same response.
            var urlBuilder = new UrlBuilder(Constants.ProtectedObjectVersions.BaseEndpoint);
            urlBuilder.AppendQuery("getItemId", "true");
            urlBuilder.AppendQuery("getItemMetadata", "true");
            var url = urlBuilder.Build();

            List<FileMetadataRequest> requestBatchList = new();
            // The loop changes the caller's request objects in place, so their FullPath values
            // stay altered after this method returns.
            foreach (var item in listFileMetadataRequest)
            {
                // Selridor implementation of full_path has root in /root and we need requests without /root
                if (!string.IsNullOrEmpty(item.FullPath))
                {
                    // Replace removes every occurrence of AzureADDefinitions.RootFolder in the
                    // path, not only a leading one.
                    item.FullPath = item.FullPath.Replace(AzureADDefinitions.RootFolder, string.Empty);
                }

                {
                    // Every item is added, including those whose FullPath is null or empty. Those
                    // items are sent unchanged.
                    requestBatchList.Add(item);
                }
            }

            // All requests go out together in one POST, whatever the number of items, and no
            // results are yielded until that call completes.
            var response = await _restClient.SendRequestWithRestResponseAsync<object, IEnumerable<FileMetadataResponse>>(url, HttpMethod.Post, requestBatchList, token: cancellationToken);

            if (response?.Content == null || response.ErrorCode != (int)StatusCode.SUCCESS)
            {
                yield break;
            }

            // Responses are yielded in the order the server returned them. A failed call yields
            // nothing, with no error raised.
            foreach (FileMetadataResponse groupsMetaData in response.Content)
            {
                yield return groupsMetaData;
            }
        }
    }
}
