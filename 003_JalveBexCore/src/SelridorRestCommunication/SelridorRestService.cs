/*
 * Wraps one IRestClient to call a server's REST API for users, SharePoint groups, protected
 * objects and their versions, server-side deletion jobs, and listing, downloading and uploading
 * elements. The constructor needs a non-empty server address, builds the client through the
 * factory with the shared logger, and adds the optional task and feature ids to the client's extra
 * headers. Most methods build an endpoint string, send one request and turn the result code into a
 * return value or an exception. A TaskCancelled code usually becomes
 * SelridorTaskCanceledException, while other failures become ServerException, WebException, false
 * or an empty list, depending on the method. DeleteContainerAsTaskAsync starts a server job and
 * then polls its status until it finishes, and Dispose releases the single client that every call
 * shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication.Constants;
using JalveBex.Core.Services;
using Serilog;
using Serilog.Context;

namespace JalveBex.Core.SelridorRestCommunication
{
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        /// <summary>
        /// Timestamp format for the session header in the listing methods, with local time down to
        /// milliseconds in 17 characters; the time part of 14:05:09.123 becomes "140509123".
        /// </summary>
        private const string DateTimeFormat = "yyyyMMddHHmmssfff";
        /// <summary>
        /// Created once in the constructor and owned by this instance: every request goes through
        /// it, and Dispose releases it.
        /// </summary>
        private readonly IRestClient _restClient;

        /// <summary>
        /// The task and feature ids are optional: a null or empty value just leaves out the
        /// matching header, while the server address is required.
        /// </summary>
        public SelridorRestService(string taskId, string featureId, ILogger logger, RestClient.Factory restClientFactory, string serverAddress)
        {
            // An empty address throws ArgumentNullException as well, not ArgumentException.
            if (string.IsNullOrEmpty(serverAddress))
            {
                throw new ArgumentNullException(nameof(serverAddress));
            }

            // Logger must be set before the factory call, because the factory receives it.
            Logger = logger;
            _restClient = restClientFactory(serverAddress, Logger);

            if (!string.IsNullOrEmpty(taskId))
            {
                // Added to the client's AdditionalHttpHeaders, so the task id belongs to this
                // client rather than being passed with each call.
                _restClient.AdditionalHttpHeaders.Add(HttpHeaderKey.JALVEBEX_TASK_GUID, taskId);
            }

            if (!string.IsNullOrEmpty(featureId))
            {
                _restClient.AdditionalHttpHeaders.Add(HttpHeaderKey.JALVEBEX_SERVICE_FEATURE_GUID, featureId);
            }
        }

        private ILogger Logger { get; }


        /// <summary>
        /// Synchronous user creation: a TaskCancelled code throws, and any other failure comes back
        /// as false instead of an exception.
        /// </summary>
        public bool AddSelridorUser(TallatixUserRequest request)
        {
            var result = _restClient.PostWithErrorResponse("agent/protected-entity/tallatixuser/user", request, null, true);
            if (result.ErrorCode == ErrorCodes.TaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            return result.IsSuccess;
        }

        /// <summary>
        /// A null response and an unsuccessful one are handled alike; the null case gives a
        /// ServerException with code 0 and no error body.
        /// </summary>
        public async Task<TallatixUserListRecordForAgent> GetSelridorUserAsync(string guid)
        {
            var url = "protected-entity/tallatixuser/" + guid;
            var responseMessage = await _restClient.SendRequestWithRestResponseAsync<object, TallatixUserListRecordForAgent>(url, HttpMethod.Get, null, null, true);
            if (responseMessage == null || !responseMessage.IsSuccess)
            {
                if (responseMessage?.ErrorCode == ErrorCodes.TaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }
                throw new ServerException(responseMessage?.ErrorCode ?? 0, responseMessage?.ErrorResponse);
            }

            return responseMessage.Content;
        }

        /// <summary>
        /// Posts the whole group collection in one request and returns only IsSuccess; the result
        /// code is not checked for cancellation.
        /// </summary>
        public async Task<bool> AddSharePointGroupAsync(IEnumerable<SharePointGroupRequest> groups, CancellationToken cancellationToken = default)
        {
            var url = Groups.BaseEndpoint;
            // Casting null to the header dictionary type tells the compiler which
            // PostWithErrorResponseAsync overload to use, because a bare null could match more
            // than one.
            var result = await _restClient.PostWithErrorResponseAsync(url, groups, (Dictionary<string, string>)null, true);
            return result.IsSuccess;
        }

        /// <summary>
        /// The result of the PUT is not examined, so this method only reports failures that the
        /// client itself throws.
        /// </summary>
        public async Task AddMetadataToProtectedObjectVersionAsync<metadataType>(string versionGuid, MetadataChangeRequest<metadataType> metadataChangeRequest, CancellationToken cancellationToken)
        {
            var url = "protected-object-versions/" + versionGuid + "/metadata";
            await _restClient.PutWithErrorResponseAsync(url, metadataChangeRequest, null, true, cancellationToken);
        }

        /// <summary>
        /// Returns true when the object is gone: Ok and the two not-found codes all count as
        /// success, so deleting an object that was already removed still returns true.
        /// </summary>
        public bool DeleteProtectedObject(string guid)
        {
            var endpoint = ProtectedObjects.BaseEndpoint + "/" + guid;
            // The whole endpoint, base path included, goes through RawUrlEncode before UrlBuilder
            // builds the final string.
            endpoint = StringsUtils.RawUrlEncode(endpoint);
            var urlBuilder = new UrlBuilder(endpoint);
            endpoint = urlBuilder.Build();

            var result = _restClient.SendRequestWithRestResponse<ErrorResponse, object>(endpoint, HttpMethod.Delete, null, null, true);
            if (result?.ErrorCode == ErrorCodes.TaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            // A null result gives false, because each comparison with a null ErrorCode is false.
            return result?.ErrorCode == ErrorCodes.Ok ||
                   result?.ErrorCode == ErrorCodes.PEWasNotFound ||
                   result?.ErrorCode == ErrorCodes.PEVersionWasNotFound;
        }


        /// <summary>
        /// externalId goes into the path as given; nothing here encodes it, unlike
        /// DeleteProtectedObject.
        /// </summary>
        public async Task DeleteProtectedObjectByExternalIdAsync(string externalId, CancellationToken cancellationToken)
        {
            var endpoint = $"{ProtectedObjects.BaseEndpoint}/{ProtectedObjects.ExternalSourceId}/{externalId}";
            var result = await _restClient.SendRequestWithRestResponseAsync<object, object>(endpoint, HttpMethod.Delete, null, null, false, cancellationToken);
            // Cancellation is checked inside the failure branch, so a cancelled task throws
            // SelridorTaskCanceledException instead of ServerException.
            if (result?.ErrorCode != ErrorCodes.Ok)
            {
                if (result?.ErrorCode == ErrorCodes.TaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }

                // When the result is null, its null ErrorCode is not Ok, so this throws
                // ServerException with code 0.
                throw new ServerException(result?.ErrorCode ?? 0, result?.ErrorResponse);
            }
        }

        /// <summary>
        /// Same external-id path as the delete method, but sent as GET and expecting a list of
        /// details.
        /// </summary>
        public async Task<List<ProtectedObjectDetails>> GetProtectedObjectsByExternalIdAsync(string externalId, CancellationToken cancellationToken)
        {
            var endpoint = $"{ProtectedObjects.BaseEndpoint}/{ProtectedObjects.ExternalSourceId}/{externalId}";
            var result = await _restClient.SendRequestWithRestResponseAsync<object, List<ProtectedObjectDetails>>(endpoint, HttpMethod.Get, null, null, false, cancellationToken);
            if (result?.ErrorCode != ErrorCodes.Ok)
            {
                // The server saying the object was not found gives null, not an empty list, so
                // callers must check for null before they enumerate.
                if (result?.ErrorCode == ErrorCodes.PEWasNotFound)
                {
                    return null;
                }

                if (result?.ErrorCode == ErrorCodes.TaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }

                throw new ServerException(result?.ErrorCode ?? 0, result?.ErrorResponse);
            }

            return result.Content;
        }

        /// <summary>
        /// Starts a server-side background deletion and waits for it. Returns true only when the
        /// job finishes and reports success; returns false when the start request or any status
        /// poll fails. Throws SelridorTaskCanceledException when the server reports the task cancelled.
        /// </summary>
        public async Task<bool> DeleteContainerAsTaskAsync(string protectedObjectId, CancellationToken cancellationToken)
        {
            var endpointBuilder = $"{ProtectedObjects.BaseEndpoint}/{protectedObjectId}/{ProtectedObjects.Async}";
            endpointBuilder = StringsUtils.RawUrlEncode(endpointBuilder);
            var urlBuilder = new UrlBuilder(endpointBuilder);
            endpointBuilder = urlBuilder.Build();
            // This DELETE only starts the job; its content carries the job guid that the status
            // polls below use.
            var jobGuidResponse = await _restClient.SendRequestWithRestResponseAsync<object, AsyncJobGuidResponse>(endpointBuilder, HttpMethod.Delete, null, null, false, cancellationToken);
            
            if (jobGuidResponse.ErrorCode == ErrorCodes.TaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            // Any other failing start code gives false without ever polling.
            if (jobGuidResponse.ErrorCode != ErrorCodes.Ok)
            {
                return false;
            }

            // Short pause before the first status poll, so the freshly created job is likely to be
            // queryable. Cancelling the token here throws OperationCanceledException rather than
            // SelridorTaskCanceledException.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);

            // The status endpoint is built from the job guid and encoded the same way as the start
            // endpoint.
            endpointBuilder = $"{AgentTasks.AsyncJob}/{jobGuidResponse.Content.AsyncJobGuid}";
            endpointBuilder = StringsUtils.RawUrlEncode(endpointBuilder);
            urlBuilder = new UrlBuilder(endpointBuilder);
            endpointBuilder = urlBuilder.Build();

            AsyncJobStatusResponse asyncObjectDeleteResponse;
            // The loop ends only when the job finishes, a poll fails, or the token cancels one of
            // the waits; there is no cap on the number of attempts.
            do
            {
                var asyncDeletionProcess = await _restClient.SendRequestWithRestResponseAsync<object, AsyncJobStatusResponse>(endpointBuilder, HttpMethod.Get, null, null, false, cancellationToken);
                // Here every failing code, TaskCancelled included, gives false; cancellation
                // throws only for the start request.
                if (asyncDeletionProcess.ErrorCode != ErrorCodes.Ok)
                {
                    return false;
                }

                asyncObjectDeleteResponse = asyncDeletionProcess.Content;
                if (asyncObjectDeleteResponse.IsFinished)
                {
                    break;
                }

                Logger.Information("Waiting for finish async server task: {guid}", jobGuidResponse.Content.AsyncJobGuid);
                // Waits two seconds between polls, and each unfinished poll is logged with the job
                // guid.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            } while (!asyncObjectDeleteResponse.IsFinished);

            // IsSuccess is nullable, so a finished job that reports no success value counts as
            // failed and returns false.
            return asyncObjectDeleteResponse.IsSuccess.GetValueOrDefault();
        }

        /// <summary>
        /// Reports the items already deleted and, when getNext is true, asks the server for the
        /// next batch to delete for the given entity.
        /// </summary>
        public async Task<DeleteTaskResponse> GetStoreObjectsToDeleteAsync(List<DeleteTaskProtectedObjectWithVersion> successfullyDeleted, string protectedEntityType, string protectedEntityGuid, bool getNext, CancellationToken cancellationToken)
        {
            var endpoint = $"{ProtectedObjects.BaseEndpoint}/{ProtectedObjects.DeleteTaskProcessing}";
            var deleteTaskRequest = new DeleteTaskRequest
            {
                SuccessfullyDeleted = successfullyDeleted,
                SendNext = getNext,
                ProtectedEntityGuid = protectedEntityGuid,
                ProtectedEntityType = protectedEntityType
            };

            var responseMessage = await _restClient.SendRequestWithRestResponseAsync<DeleteTaskRequest, DeleteTaskResponse>(endpoint, HttpMethod.Post, deleteTaskRequest, null, false, cancellationToken);
            // An Ok response with null content is still a failure here and throws ServerException
            // with that code.
            if (responseMessage?.Content == null || responseMessage.ErrorCode != ErrorCodes.Ok)
            {
                if (responseMessage?.ErrorCode == ErrorCodes.TaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }

                throw new ServerException(responseMessage?.ErrorCode ?? 0, responseMessage?.ErrorResponse);
            }

            return responseMessage.Content;
        }

        /// <summary>
        /// Disposing the service disposes the shared client, so the instance can't send requests
        /// afterwards.
        /// </summary>
        public void Dispose() => _restClient.Dispose();

        #region old code



        /// <summary>
        /// Cancellation is checked first through a null-safe access, so a null response reaches the
        /// generic Exception; an error code or null content throws WebException.
        /// </summary>
        public List<TallatixUserListRecordForAgent> GetAllUser(string organizationGuid)
        {
            var listUserUrl = new UrlBuilder("agent/protected-entity/tallatixuser");
            listUserUrl.AddParam(QueryStringKey.organization, organizationGuid);

            var response = _restClient.SendRequestWithRestResponse<List<TallatixUserListRecordForAgent>, object>(listUserUrl.Build(), HttpMethod.Get, null, null, true);
            if (response?.ErrorCode == ErrorCodes.TaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            if (response == null)
            {
                throw new Exception("Unexpected exception ");
            }

            if (response.ErrorCode != ErrorCodes.Ok)
            {
                throw new WebException("GetAllUser return error code: " + response.ErrorCode);
            }

            if (response.Content == null)
            {
                throw new WebException("GetAllUser return empty object");
            }

            return response.Content;
        }

        /// <summary>
        /// This is an async iterator, so the request is sent only when enumeration begins, and
        /// [EnumeratorCancellation] lets a token passed through WithCancellation reach the call.
        /// </summary>
        public async IAsyncEnumerable<SharePointGroupResponse> GetSharePointGroupsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var listUserUrl = new UrlBuilder(Groups.BaseEndpoint);
            var response = await _restClient.SendRequestWithRestResponseAsync<object, List<SharePointGroupResponse>>(listUserUrl.Build(), HttpMethod.Get, null, null, false, cancellationToken);
            if (response?.ErrorCode == ErrorCodes.TaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            if (response == null)
            {
                throw new Exception($"Unexpected exception. Reads shares from {Groups.BaseEndpoint}. Response is null");
            }

            // The error code is compared with the literal 0 here, while the other methods use
            // ErrorCodes.Ok.
            if (response.ErrorCode != 0)
            {
                throw new WebException($"Get SharePoint groups from {Groups.BaseEndpoint} return error code: {response.ErrorCode}");
            }

            if (response.Content == null)
            {
                throw new WebException($"Get SharePoint groups from {Groups.BaseEndpoint} return empty content");
            }

            // Items are yielded one at a time from the list, which has already been fully
            // received.
            foreach (var item in response.Content)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Lists elements of one file type under a path, with Offset and Limit both set to 0 in the
        /// request body.
        /// </summary>
        public List<Element> GetSelridorElementsByType(string selridorUserGuid, string path, FileType elementType, bool includeSubdirectory = true)
        {
            FileTypeListRequest fileTypeListRequest = new FileTypeListRequest();
            fileTypeListRequest.MySelridorUserGuid = selridorUserGuid;
            fileTypeListRequest.Offset = 0;
            fileTypeListRequest.Limit = 0;
            fileTypeListRequest.FileType = elementType;
            // Each call stamps a new session header from the current local time in DateTimeFormat.
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString(DateTimeFormat)}
            };
            // Only one leading slash is removed: "/docs" becomes "docs" and "//docs" becomes
            // "/docs"; a null path throws NullReferenceException.
            if (path.StartsWith("/"))
            {
                path = path.Remove(0, 1);
            }
            var urlBuilder = new UrlBuilder($"{"list/dir/"}{path}");
            if (includeSubdirectory)
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            // The type parameter uses the enum member's name, through ToString.
            urlBuilder.AddParam(QueryStringKey.type, elementType.ToString());
            var response = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, fileTypeListRequest, headers);
            List<Element> results = new List<Element>();
            // A null response or null content logs an error and returns an empty list; null
            // Elements inside non-null content returns an empty list with no log.
            if (response != null && response.Content != null)
            {
                if (response.Content != null && response.Content.Elements != null)
                {
                    // Results are sorted by Path in ascending order before they are returned.
                    results = response.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("has no content");
                return results;
            }
            return results;
        }

        /// <summary>
        /// Same listing as the overload above, plus an optional point in time.
        /// </summary>
        public List<Element> GetSelridorElementsByType(string selridorUserGuid, string path, FileType elementType, DateTime pointInTime, bool includeSubdirectory = true)
        {
            FileTypeListRequest fileTypeListRequest = new FileTypeListRequest();
            fileTypeListRequest.MySelridorUserGuid = selridorUserGuid;
            fileTypeListRequest.Offset = 0;
            fileTypeListRequest.Limit = 0;
            fileTypeListRequest.FileType = elementType;
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString(DateTimeFormat)}
            };
            if (path.StartsWith("/"))
            {
                path = path.Remove(0, 1);
            }
            var urlBuilder = new UrlBuilder($"{"list/dir/"}{path}");
            if (includeSubdirectory)
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            // default(DateTime) means no point in time, and then the parameter is left out.
            if (pointInTime != default(DateTime))
                urlBuilder.AddParam(QueryStringKey.pointInTime, new DateTimeOffset(pointInTime.ToUniversalTime()).ToUnixTimeSeconds().ToString());
            urlBuilder.AddParam(QueryStringKey.type, elementType.ToString());
            var response = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, fileTypeListRequest, headers);
            List<Element> results = new List<Element>();
            if (response != null && response.Content != null)
            {
                if (response.Content != null && response.Content.Elements != null)
                {
                    results = response.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("unsuccesful");
                return results;
            }
            return results;
        }

        /// <summary>
        /// Download URL is the element's own Url with the user guid added as a query parameter.
        /// </summary>
        public Stream GetSelridorFileDownloadStream(Element element, string SelridorUserId)
        {
            UrlBuilder urlBuilder = new UrlBuilder(element.Url);
            urlBuilder.AddParam(QueryStringKey.mySelridorUserGuid, SelridorUserId);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // This replaces the empty dictionary from the line above, so the Add below changes
            // whatever GetElementHeaders returned.
            headers = _restClient.GetElementHeaders(element);
            // Marks the request with the RESTORE_ALL operation; the stream from GetStream is
            // handed straight to the caller.
            headers.Add(HttpHeaderKey.JALVEBEX_OPERATION, TallatixOperation.RESTORE_ALL.ToString());
            return _restClient.GetStream(urlBuilder.Build(), headers);
        }

        /// <summary>
        /// Unlike GetSelridorElementsByType, the leading slash is not removed from the path here.
        /// </summary>
        public List<Element> GetSelridorFiles(string selridorUserGuid, string path, bool includeSubdirectory = true)
        {
            // A plain SelridorListRequest with no file type, so every element under the path is
            // listed.
            SelridorListRequest selridorListRequest = new SelridorListRequest();
            selridorListRequest.MySelridorUserGuid = selridorUserGuid;
            selridorListRequest.Offset = 0;
            selridorListRequest.Limit = 0;
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString(DateTimeFormat)}
            };
            var urlBuilder = new UrlBuilder($"{"list/dir/"}{path}");
            if (includeSubdirectory)
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            var response = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, selridorListRequest, headers);
            List<Element> results = new List<Element>();
            if (response != null && response.Content != null)
            {
                if (response.Content != null && response.Content.Elements != null)
                {
                    results = response.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("unsuccesful");
                return results;
            }
            return results;
        }

        /// <summary>
        /// Combines the point-in-time handling with the untyped listing; the path keeps any leading
        /// slash here as well.
        /// </summary>
        public List<Element> GetSelridorFiles(string selridorUserGuid, string path, DateTime pointInTime, bool includeSubdirectory = true)
        {
            var request = new SelridorListRequest
            {
                MySelridorUserGuid = selridorUserGuid,
                Offset = 0,
                Limit = 0
            };
            var headers = new Dictionary<string, string>()
            {
                { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString(DateTimeFormat) }
            };
            
            var urlBuilder = new UrlBuilder($"{"list/dir/"}{path}");
            if(includeSubdirectory)
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            // A default DateTime leaves out the point-in-time parameter; any other value is sent
            // as UTC Unix seconds.
            if (pointInTime != default(DateTime))
                urlBuilder.AddParam(QueryStringKey.pointInTime, new DateTimeOffset(pointInTime.ToUniversalTime()).ToUnixTimeSeconds().ToString());

            var response = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, request, headers);
            List<Element> results = new List<Element>();
            if (response != null && response.Content != null)
            {
                if (response.Content != null && response.Content.Elements != null)
                {
                    results = response.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("unsuccesful");
                return results;
            }
            return results;
        }

        /// <summary>
        /// Synchronous upload to the element's Url, tagged with the user guid and, only when it is
        /// non-empty, the element's external source id.
        /// </summary>
        public RestResponseObject<ResponseType> PutStream<ResponseType>(string selridorUserGuid, Element newElement, Stream fileStream, CancellationToken cancellationToken)
        {
            var url = newElement.Url;
            var urlBuilder = new UrlBuilder(url);
            urlBuilder.AddParam(QueryStringKey.mySelridorUserGuid, selridorUserGuid);
            if (!string.IsNullOrEmpty(newElement.ExternalSourceId))
            {
                urlBuilder.AddParam(QueryStringKey.externalSourceId, newElement.ExternalSourceId);
            }

            url = urlBuilder.Build();

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Headers come from the client for this element, with the AUTO_BACKUP operation added
            // on top.
            headers = _restClient.GetElementHeaders(newElement);
            headers.Add(HttpHeaderKey.JALVEBEX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());
            // The synchronous client call gets the element size but not its name.
            return _restClient.PutStream<ResponseType>(headers, newElement.ElementSize, fileStream, url, cancellationToken);
        }

        /// <summary>
        /// Async form of PutStream; same URL and headers, and it passes newElement.Name to the
        /// client as well as the size.
        /// </summary>
        public async Task<RestResponseObject<ResponseType>> PutStreamAsync<ResponseType>(string selridorUserGuid, Element newElement, Stream fileStream, CancellationToken cancellationToken)
        {
            var url = newElement.Url;
            var urlBuilder = new UrlBuilder(url);
            urlBuilder.AddParam(QueryStringKey.mySelridorUserGuid, selridorUserGuid);
            if(!string.IsNullOrEmpty(newElement.ExternalSourceId))
            {
                urlBuilder.AddParam(QueryStringKey.externalSourceId, newElement.ExternalSourceId);
            }    

            url = urlBuilder.Build();

            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers = _restClient.GetElementHeaders(newElement);
            headers.Add(HttpHeaderKey.JALVEBEX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());
            return await _restClient.PutStreamAsync<ResponseType>(headers, newElement.Name, newElement.ElementSize, fileStream, url, cancellationToken);
        }

        /// <summary>
        /// Wraps one metadata request in a one-item list, sends it through SendMetadataFilesAsync
        /// and returns only the first result.
        /// </summary>
        public async ValueTask<FileMetadataResponse> SendMetadataFileAsync(FileMetadataRequest fileMetadataRequest, CancellationToken cancellationToken)
        {
            var requestsList = new List<FileMetadataRequest>
            {
                fileMetadataRequest
            };
            var result = await SendMetadataFilesAsync(requestsList, cancellationToken).FirstAsync();
            return result;
        }

        #endregion
    }
}
