/*
 * Wraps one IRestClient in a facade that turns typed calls into REST requests to the Selridor
 * server. It covers agent registration and heartbeat, task polling, progress and state, users,
 * groups and sites, protected objects and their versions, unprotected objects, and file upload and
 * download. Most methods build an endpoint string, often through UrlBuilder query parameters, send
 * it, and reduce the RestResponseObject to a plain result: ErrorCode 0, usually together with
 * non-null Content, counts as success, and failure mostly comes back as false, null or an empty
 * list, though a few methods throw. Task and feature ids given to the constructor are stored once
 * in the client's AdditionalHttpHeaders rather than passed on each call. Listing methods request
 * fixed-size pages until a short page arrives, and SyncServiceProviderConfigurationAsync chains
 * the private service and feature helpers to match the server's registrations to the local ones
 * before updating the agent record.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Logging;
using JalveBex.Core.SelridorRestComunication;
using JalveBex.Core.SelridorRestComunication.DTO;
using JalveBex.Core.SelridorRestComunication.DTO.Request;
using JalveBex.Core.SelridorRestComunication.DTO.Request.SharePoint;
using JalveBex.Core.SelridorRestComunication.DTO.Response;
using JalveBex.Core.SelridorRestComunication.DTO.Response.SharePoint;
using JalveBex.Core.SelridorRestComunication.Enum;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Services;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static System.FormattableString;

namespace JalveBex.Core.SelridorRestComunication
{
    /// <summary>
    /// Implements many narrow service interfaces over the same client instance, so a caller holding
    /// any one of them shares the same headers, logger and connection, and disposing through
    /// IDisposable disposes the client for all of them.
    /// </summary>
    public class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        /// <summary>
        /// Created by the factory in the constructor and owned by this instance; Dispose passes
        /// disposal straight through to it.
        /// </summary>
        private readonly IRestClient _restClient;

        /// <summary>
        /// Validates the server address, builds the client through the injected factory with this
        /// logger, then adds the optional task and feature headers; a null or empty taskId or
        /// featureId simply adds no header.
        /// </summary>
        public SelridorRestService(string taskId, string featureId, ILogger logger, RestClient.Factory restClientFactory, string serverAddress)
        {
            // Checked before the factory runs, so no client is created for an empty address.
            if (string.IsNullOrEmpty(serverAddress))
            {
                throw new ArgumentException("Server address is empty");
            }

            Logger = logger;
            _restClient = restClientFactory(serverAddress, Logger);

            // The header is added once to the client's additional headers instead of being set per
            // call; GetProtectedObjectVersionContent is the one method shown that passes these two
            // header keys explicitly as well.
            if (!string.IsNullOrEmpty(taskId))
            {
                _restClient.AdditionalHttpHeaders.Add(HttpHeaderKey.JALVEBEX_TASK_GUID, taskId);
            }

            if (!string.IsNullOrEmpty(featureId))
            {
                _restClient.AdditionalHttpHeaders.Add(HttpHeaderKey.JALVEBEX_SERVICE_FEATURE_GUID, featureId);
            }
        }

        /// <summary>
        /// Creation signature that takes only the task and feature ids; the logger, client factory
        /// and server address of the constructor are not part of it.
        /// </summary>
        public delegate ISelridorRestService Factory(string taskId, string featureId);

        private ILogger Logger { get; }

        /// <summary>
        /// Registers a user by POST to agent/users; true only when a response came back and its
        /// ErrorCode is 0, so a null response also means false.
        /// </summary>
        public bool AddSelridorUser(TallatixUserRequest tallatixUser)
        {
            var endpoint = "agent/users";
            var result = _restClient.PostWithErrorResponse(endpoint, tallatixUser);

            return result != null && result.ErrorCode == 0;
        }

        /// <summary>
        /// Posts all groups in one request to the groups base endpoint and reports success the same
        /// way as AddSelridorUser.
        /// </summary>
        public async Task<bool> AddSharePointGroupAsync(IEnumerable<SharePointGroupRequest> groups, CancellationToken cancellationToken = default)
        {
            var result= await _restClient
                .PostWithErrorResponseAsync(Constants.Groups.BaseEndpoint, groups);

            return result != null && result.ErrorCode == 0;
        }

        /// <summary>
        /// PUTs the metadata change to the version's metadata endpoint; no result is returned, so
        /// the caller learns nothing of a server error from this method.
        /// </summary>
        public async Task AddMetadataToProtectedObjectVersionAsync<metadataType>(string versionGuid, MetadataChangeRequest<metadataType> metadataChangeRequest, CancellationToken cancellationToken)
        {
            var endpoint = $"protected-object-versions/{versionGuid}/metadata";
            await _restClient.PutWithErrorResponseAsync(endpoint, metadataChangeRequest, token: cancellationToken);
        }

        /// <summary>
        /// Deletes a protected object by guid and treats "not found" and "already deleted" as
        /// success, which makes repeated deletes of the same guid return true.
        /// </summary>
        public bool DeleteProtectedObject(string guid)
        {
            var endpoint = Invariant($"{Constants.ProtectedObjects.BaseEndpoint}/{guid}");
            // The raw-encoded endpoint is then passed through UrlBuilder, which with no parameters
            // added simply yields the endpoint string for the request.
            endpoint = StringsUtils.RawUrlEncode(endpoint);


            var urlBuilder = new UrlBuilder(endpoint);
            endpoint = urlBuilder.Build();

            var response = _restClient.DeleteNullResponseStreamError(endpoint);
            // A null error response is read as success here, the reverse of the methods that use
            // PostWithErrorResponse, where null means failure.
            if (response == null)
                return true;
            // Only an ErrorCode outside the set {0, ProtectedObjectNotFound,
            // ProtectedObjectAlreadyDeleted} returns false; for example
            // ProtectedObjectAlreadyDeleted falls through to true.
            if (response.ErrorCode != 0 && response.ErrorCode != (int)ServerErrorCode.ProtectedObjectNotFound && response.ErrorCode != (int)ServerErrorCode.ProtectedObjectAlreadyDeleted)
                return false;

            return true;
        }

        /// <summary>
        /// Starts a server-side asynchronous delete of a protected object, then polls the returned
        /// job guid until the job reports finished, returning the job's success flag.
        /// </summary>
        public async Task<bool> DeleteContainerAsTaskAsync(string protectedObjectId,
            CancellationToken cancellationToken)
        {
            var endpoint =
                $"{Constants.ProtectedObjects.BaseEndpoint}/{protectedObjectId}/{Constants.ProtectedObjects.Async}";
            endpoint = new UrlBuilder(StringsUtils.RawUrlEncode(endpoint)).Build();

            var jobGuidResponse = await _restClient.SendRequestWithRestResponseAsync<object, AsyncJobGuidResponse>
                (endpoint, HttpMethod.Delete, null, null, false, cancellationToken);

            // If the server refuses to start the job there is nothing to poll, so the method
            // returns false at once.
            if (jobGuidResponse.ErrorCode != 0)
                return false;

            // A short 250 ms pause before the first status check; the cancellation token passed
            // here ends the wait with a cancellation exception if it fires.
            await Task.Delay(TimeSpan.FromMilliseconds(250d), cancellationToken);

            // The status endpoint is built from the job guid returned by the start request,
            // encoded and built the same way as the delete endpoint.
            endpoint = $"{Constants.AgentTasks.AsyncJob}/{jobGuidResponse.Content.AsyncJobGuid}";
            endpoint = new UrlBuilder(StringsUtils.RawUrlEncode(endpoint)).Build();
            AsyncJobStatusResponse jobStatus;
            // Polls every 2 seconds with no upper bound on attempts; the loop ends only when the
            // job reports finished, a status request returns a non-zero ErrorCode (result false),
            // or the token cancels one of the delays or requests.
            do
            {
                var jobStatusResponse = await _restClient.SendRequestWithRestResponseAsync<object, AsyncJobStatusResponse>(
                    endpoint, HttpMethod.Get, null, null, false, cancellationToken);

                if (jobStatusResponse.ErrorCode != 0)
                    return false;

                jobStatus = jobStatusResponse.Content;
                if (jobStatus.IsFinished) { break; }

                Logger.Debug("Waiting for finish async server task: {guid}", jobGuidResponse.Content.AsyncJobGuid);
                await Task.Delay(TimeSpan.FromSeconds(2d), cancellationToken);
            } while (!jobStatus.IsFinished);

            // IsSuccess is nullable; a finished job that does not report it yields false through
            // GetValueOrDefault.
            return jobStatus.IsSuccess.GetValueOrDefault();
        }

        /// <summary>
        /// Disposes the shared client, after which no method of this instance can send requests.
        /// </summary>
        public void Dispose() => _restClient.Dispose();

        /// <summary>
        /// Lists the agent's users for one organization, passed as a query parameter; unlike most
        /// methods here it throws instead of returning an empty result.
        /// </summary>
        public List<TallatixUserListRecordForAgent> GetAllUser(string organizationGuid)
        {
            var urlBuilder = new UrlBuilder("agent/users");

            urlBuilder.AddParam(QueryStringKey.organization, organizationGuid);

            var responseObject = _restClient.SendRequestWithRestResponse<List<TallatixUserListRecordForAgent>, object>(urlBuilder.Build(), HttpMethod.Get);

            // Three distinct failures, each with its own exception: no response object at all, a
            // non-zero ErrorCode, and a successful response whose Content is null.
            if (responseObject == null)
            {
                throw new Exception($"Unexpected exception ");
            }

            if (responseObject.ErrorCode != 0)
            {
                throw new System.Net.WebException("GetAllUser return error code: " + responseObject.ErrorCode);
            }

            if (responseObject.Content == null)
            {
                throw new System.Net.WebException("GetAllUser return empty object");
            }

            return responseObject.Content;
        }

        /// <summary>
        /// Fetches all SharePoint groups in a single GET and streams them one by one; any failure
        /// yields an empty sequence rather than an exception, so callers cannot tell "no groups"
        /// from "request failed".
        /// </summary>
        public async IAsyncEnumerable<SharePointGroupResponse> GetSharePointGroupsAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var endpoint = new UrlBuilder(Constants.Groups.BaseEndpoint);
            var restResponse = await _restClient.SendRequestWithRestResponseAsync<object, IEnumerable<SharePointGroupResponse>>(endpoint.Build(), HttpMethod.Get, null, null, true, cancellationToken);

            // The null-conditional check covers both a null response and a null Content before
            // ErrorCode is read.
            if (restResponse?.Content == null || restResponse.ErrorCode != 0)
            {
                yield break;
            }

            foreach (var file in restResponse.Content)
            {
                yield return file;
            }
        }

        /// <summary>
        /// Lists elements of one FileType under a directory path, optionally including
        /// subdirectories, and returns them sorted by Path; an unsuccessful request returns an
        /// empty list after logging an error.
        /// </summary>
        public List<Element> GetSelridorElementsByType(string selridorUserGuid, string path, FileType elementType, bool includeSubdirectory = true)
        {
            // Offset 0 and Limit 0 are sent unchanged on every call; the method makes no paging
            // requests of its own.
            var body = new FileTypeListRequest
            {
                MySelridorUserGuid = selridorUserGuid,
                Offset = 0,
                Limit = 0,
                FileType = elementType,
            };
            // Each call sends a fresh session header holding the local time as a 17-digit string,
            // year through milliseconds, so two calls in the same millisecond share a value.
            var headers = new Dictionary<string, string> { { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff") } };

            // Only one leading slash is removed, so "/docs/a" becomes "docs/a" and
            // "list/dir/docs/a" is requested; "//docs" would keep one slash.
            if (path.StartsWith("/"))
            {
                path = path.Remove(0, 1);
            }

            // The path is appended as-is without encoding, so it reaches UrlBuilder with any
            // special characters it contains.
            var urlBuilder = new UrlBuilder($"{"list/dir/" + path}");
            if (includeSubdirectory)
            {
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            }
            // The type filter is also sent as a query parameter in its enum name form, in addition
            // to being in the request body.
            urlBuilder.AddParam(QueryStringKey.type, elementType.ToString());

            var restResponse = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, body, headers);
            
            var elementList = new List<Element>();
            // A null response or null Content logs an error and returns an empty list; a response
            // whose Content has null Elements also returns an empty list but without logging.
            if (restResponse != null && restResponse.Content != null)
            {
                if (restResponse.Content != null && restResponse.Content.Elements != null)
                {
                    // Sorting is done locally with LINQ OrderBy on Path, so callers get a stable
                    // order regardless of the order the server used.
                    elementList = restResponse.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("has no content", nameof(SelridorRestService), nameof(GetSelridorElementsByType));
                return elementList;
            }
            return elementList;
        }

        /// <summary>
        /// Same as the other overload but asks for the directory as it was at pointInTime; the
        /// value is converted to UTC and sent as whole seconds since the Unix epoch, dropping
        /// milliseconds.
        /// </summary>
        public List<Element> GetSelridorElementsByType(string selridorUserGuid, string path, FileType elementType, DateTime pointInTime, bool includeSubdirectory = true)
        {
            var body = new FileTypeListRequest
            {
                MySelridorUserGuid = selridorUserGuid,
                Offset = 0,
                Limit = 0,
                FileType = elementType,
            };
            var headers = new Dictionary<string, string> { { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff") } };

            if (path.StartsWith("/"))
            {
                path = path.Remove(0, 1);
            }

            var urlBuilder = new UrlBuilder($"{"list/dir/" + path}");
            if (includeSubdirectory)
            {
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            }
            // ToUniversalTime treats an Unspecified DateTime as local time, so callers should pass
            // a Local or Utc kind to get the instant they mean.
            urlBuilder.AddParam(QueryStringKey.pointintime, new DateTimeOffset(pointInTime.ToUniversalTime()).ToUnixTimeSeconds().ToString());
            urlBuilder.AddParam(QueryStringKey.type, elementType.ToString());

            var restResponse = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, body, headers);

            var elementList = new List<Element>();
            if (restResponse != null && restResponse.Content != null)
            {
                if (restResponse.Content != null && restResponse.Content.Elements != null)
                {
                    elementList = restResponse.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("unsuccesful", nameof(SelridorRestService), nameof(GetSelridorElementsByType));
                return elementList;
            }
            return elementList;
        }

        /// <summary>
        /// Opens a download stream for an element: the element URL gets the user guid as a query
        /// parameter and the headers come from the client's per-element headers plus the
        /// RESTORE_ALL operation.
        /// </summary>
        public Stream GetSelridorFileDownloadStream(Element element, string SelridorUserId)
        {
            var urlBuilder = new UrlBuilder(element.Url);
            urlBuilder.AddParam(QueryStringKey.mySelridorUserGuid, SelridorUserId);
            var headers = new Dictionary<string, string>();
            // The element headers are fetched first and the operation header is added to that
            // dictionary, so a header with the same key already present would make Add throw.
            headers = _restClient.GetElementHeaders(element);
            headers.Add(HttpHeaderKey.JALVEBEX_OPERATION, TallatixOperation.RESTORE_ALL.ToString());

            var stream = _restClient.GetStream(urlBuilder.Build(), headers);
            return stream;
        }

        /// <summary>
        /// Lists all elements under a path without a type filter, sorted by Path; body, session
        /// header and failure handling match GetSelridorElementsByType.
        /// </summary>
        public List<Element> GetSelridorFiles(string selridorUserGuid, string path, bool includeSubdirectory = true)
        {
            var body = new SelridorListRequest
            {
                MySelridorUserGuid = selridorUserGuid,
                Offset = 0,
                Limit = 0,
            };
            var headers = new Dictionary<string, string> { { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff") } };

            // Unlike GetSelridorElementsByType, a leading slash is not stripped here, so the caller
            // must pass a relative path.
            var urlBuilder = new UrlBuilder($"{"list/dir/" + path}");
            if (includeSubdirectory)
            {
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            }

            var restResponse = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, body, headers);

            var elementList = new List<Element>();
            if (restResponse != null && restResponse.Content != null)
            {
                if (restResponse.Content != null && restResponse.Content.Elements != null)
                {
                    elementList = restResponse.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("unsuccesful", nameof(SelridorRestService), nameof(GetSelridorFiles));
                return elementList;
            }
            return elementList;
        }

        /// <summary>
        /// Point-in-time variant of GetSelridorFiles; the time is sent as Unix seconds after
        /// conversion to UTC, and as in the other GetSelridorFiles overload a leading slash is not
        /// stripped.
        /// </summary>
        public List<Element> GetSelridorFiles(string selridorUserGuid, string path, DateTime pointInTime, bool includeSubdirectory = true)
        {
            var body = new SelridorListRequest
            {
                MySelridorUserGuid = selridorUserGuid,
                Offset = 0,
                Limit = 0,
            };
            var headers = new Dictionary<string, string> { { HttpHeaderKey.JALVEBEX_SESSION, DateTime.Now.ToString("yyyyMMddHHmmssfff") } };

            var urlBuilder = new UrlBuilder($"{"list/dir/" + path}");
            if (includeSubdirectory)
            {
                urlBuilder.AddParam(QueryStringKey.includesubdirs, "true");
            }
            urlBuilder.AddParam(QueryStringKey.pointintime, new DateTimeOffset(pointInTime.ToUniversalTime()).ToUnixTimeSeconds().ToString());

            var restResponse = _restClient.SendSelridorRequest<ElementsListResponse, SelridorListRequest>(urlBuilder.Build(), HttpMethod.Post, body, headers);

            var elementList = new List<Element>();
            if (restResponse != null && restResponse.Content != null)
            {
                if (restResponse.Content != null && restResponse.Content.Elements != null)
                {
                    elementList = restResponse.Content.Elements.OrderBy(el => el.Path).ToList();
                }
            }
            else
            {
                Logger.ErrorWithSource("unsuccesful", nameof(SelridorRestService), nameof(GetSelridorFiles));
                return elementList;
            }
            return elementList;
        }

        /// <summary>
        /// Uploads a stream to the element's URL with the AUTO_BACKUP operation header and returns
        /// the raw response for the caller to inspect; the length sent to the client is the
        /// element's ElementSize, not the stream's.
        /// </summary>
        public RestResponseObject<ResponseType> PutStream<ResponseType>(string selridorUserGuid, Element newElement, Stream fileStream, CancellationToken cancellationToken)
        {
            var endpoint = newElement.Url;

            var uBuilder = new UrlBuilder(endpoint);
            uBuilder.AddParam(QueryStringKey.mySelridorUserGuid, selridorUserGuid);

            // externalSourceId is only sent when the element has one, so an empty string and null
            // both omit the parameter.
            if (!string.IsNullOrEmpty(newElement.ExternalSourceId))
            {
                uBuilder.AddParam(QueryStringKey.externalSourceId, newElement.ExternalSourceId);
            }

            endpoint = uBuilder.Build();

            var headers = new Dictionary<string, string>();

            // Headers start from the client's per-element set; the operation header is then added
            // on top of them.
            headers = _restClient.GetElementHeaders(newElement);
            headers.Add(HttpHeaderKey.JALVEBEX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());
            var restResponse = _restClient.PutStream<ResponseType>(headers, newElement.ElementSize, fileStream, endpoint, cancellationToken);
            return restResponse;
        }

        /// <summary>
        /// Async counterpart of PutStream with the same URL and headers; it additionally hands the
        /// element Name to the client's PutStreamAsync.
        /// </summary>
        public async Task<RestResponseObject<ResponseType>> PutStreamAsync<ResponseType>(string selridorUserGuid, Element newElement, Stream fileStream, CancellationToken cancellationToken)
        {
            var endpoint = newElement.Url;

            var uBuilder = new UrlBuilder(endpoint);
            uBuilder.AddParam(QueryStringKey.mySelridorUserGuid, selridorUserGuid);

            if (!string.IsNullOrEmpty(newElement.ExternalSourceId))
            {
                uBuilder.AddParam(QueryStringKey.externalSourceId, newElement.ExternalSourceId);
            }

            endpoint = uBuilder.Build();

            var headers = new Dictionary<string, string>();

            headers = _restClient.GetElementHeaders(newElement);
            headers.Add(HttpHeaderKey.JALVEBEX_OPERATION, TallatixOperation.AUTO_BACKUP.ToString());
            var restResponse = await _restClient.PutStreamAsync<ResponseType>(headers, newElement.Name, newElement.ElementSize, fileStream, endpoint, cancellationToken);
            return restResponse;
        }

        /// <summary>
        /// Single-item form of SendMetadataFilesAsync: wraps the request in a one-element list and
        /// returns the first response; the token covers the request, while the FirstAsync step
        /// itself uses CancellationToken.None.
        /// </summary>
        public ValueTask<FileMetadataResponse> SendMetadataFileAsync(FileMetadataRequest fileMetadataRequest, CancellationToken cancellationToken)
        {
            var listFileMetadataRequest = new List<FileMetadataRequest> { fileMetadataRequest };
            return SendMetadataFilesAsync(listFileMetadataRequest, cancellationToken).FirstAsync(CancellationToken.None);
        }

        /// <summary>
        /// Posts a batch of file metadata to the temporary protected-object endpoint and streams
        /// back one response per file; quota, space and permission errors throw, while other
        /// failures yield an invalid placeholder for each request.
        /// </summary>
        public async IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(
            IEnumerable<FileMetadataRequest> listFileMetadataRequest,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The input is materialized once so it can be counted, sent, and walked again to build
            // placeholders on failure without enumerating the source twice.
            var listFileMetadata = listFileMetadataRequest.ToList();
            RestResponseObject<IEnumerable<FileMetadataResponse>> restResponse = null;

            // An empty batch sends no request and yields nothing.
            if (listFileMetadata.Count == 0)
            {
                yield break;
            }

            // Exceptions from the request are logged and swallowed; restResponse stays null, which
            // the next check turns into invalid placeholders.
            try
            {

                var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{Constants.ProtectedObjects.Temp}";
                restResponse = await _restClient.SendRequestWithRestResponseAsync<IEnumerable<FileMetadataRequest>, IEnumerable<FileMetadataResponse>>(endpoint, HttpMethod.Post, listFileMetadata, null, false, cancellationToken);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SendMetadataFilesAsync));
            }

            // Failure means no response, no content or a non-zero ErrorCode.
            if (restResponse?.Content == null || restResponse.ErrorCode != 0)
            {
                if (restResponse != null)
                {
                    // NoFreeSpace, Forbidden and NoFreeQuota are rethrown as ServerException so
                    // callers can stop the whole operation; note that a caught request exception
                    // never reaches this branch because restResponse is null then.
                    if (restResponse.ErrorCode == (int)ServerErrorCode.NoFreeSpace ||
                        restResponse.ErrorCode == (int)ServerErrorCode.Forbidden ||
                        restResponse.ErrorCode == (int)ServerErrorCode.NoFreeQuota)
                    {
                        throw new ServerException(restResponse.ErrorCode, restResponse.ErrorResponse);
                    }
                }

                Logger.ErrorWithSource("Response was not a success or content is missing. Response: {@response}", nameof(SelridorRestService), nameof(SendMetadataFilesAsync), restResponse);

                // One placeholder per request, each marked IsValid false and carrying the
                // request's ExternalSourceId so callers can match failures back to their files.
                foreach (var request in listFileMetadata)
                {
                    yield return new FileMetadataResponse { IsValid = false, ExternalSourceId = request.ExternalSourceId };
                }

                yield break;
            }

            // On success the server's responses are passed through unchanged, in the order the
            // server returned them.
            foreach (var response in restResponse.Content)
            {
                yield return response;
            }
        }

        /// <summary>
        /// Single-item form of SendConfirmationSavedFilesToFileSystemAsync, returning the first
        /// response in the same way as SendMetadataFileAsync.
        /// </summary>
        public ValueTask<ConfirmationSaveFileResponse> SendConfirmationSavedFileToFileSystemAsync(
            ConfirmationSaveFileRequest confirmationSaveFileRequest, CancellationToken cancellationToken)
        {
            var listConfirmationSaveFileRequest = new List<ConfirmationSaveFileRequest> { confirmationSaveFileRequest };
            return SendConfirmationSavedFilesToFileSystemAsync(listConfirmationSaveFileRequest, cancellationToken).FirstAsync(CancellationToken.None);
        }

        /// <summary>
        /// Confirms a batch of saved temporary files to the submit-temp endpoint, with the same
        /// empty-input, exception and error-code handling as SendMetadataFilesAsync.
        /// </summary>
        public async IAsyncEnumerable<ConfirmationSaveFileResponse> SendConfirmationSavedFilesToFileSystemAsync(
            IEnumerable<ConfirmationSaveFileRequest> listConfirmationSaveFileRequest,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var listConfirmationSaveFile = listConfirmationSaveFileRequest.ToList();
            RestResponseObject<IEnumerable<ConfirmationSaveFileResponse>> restResponse = null;

            if (listConfirmationSaveFile.Count == 0)
            {
                yield break;
            }

            try
            {
                var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{Constants.ProtectedObjects.SubmitTemp}";
                restResponse = await _restClient
                    .SendRequestWithRestResponseAsync<IEnumerable<ConfirmationSaveFileRequest>,
                        IEnumerable<ConfirmationSaveFileResponse>>(
                        endpoint, HttpMethod.Post, listConfirmationSaveFile, null, false, cancellationToken);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SendConfirmationSavedFilesToFileSystemAsync));
            }

            if (restResponse?.Content == null || restResponse.ErrorCode != 0)
            {
                if (restResponse != null)
                {
                    if (restResponse.ErrorCode == (int)ServerErrorCode.NoFreeSpace ||
                        restResponse.ErrorCode == (int)ServerErrorCode.Forbidden ||
                        restResponse.ErrorCode == (int)ServerErrorCode.NoFreeQuota)
                    {
                        throw new ServerException(restResponse.ErrorCode, restResponse.ErrorResponse);
                    }
                }

                Logger.ErrorWithSource("Response was not a success or content is missing. Response: {@response}", nameof(SelridorRestService), nameof(SendConfirmationSavedFilesToFileSystemAsync), restResponse);

                // Failure placeholders carry the request's TempFileName instead of an
                // ExternalSourceId, which is the key callers use to match confirmation results.
                foreach (var request in listConfirmationSaveFile)
                {
                    yield return new ConfirmationSaveFileResponse { IsValid = false, TempFileName = request.TempFileName };
                }

                yield break;
            }

            foreach (var response in restResponse.Content)
            {
                // IsValid is derived from the server's IsSuccess for each item, so callers only
                // need to check IsValid for both placeholders and real responses; each
                // unsuccessful item is logged.
                response.IsValid = response.IsSuccess;
                if (!response.IsValid)
                {
                    Logger.ErrorWithSource("can't confirm file", nameof(SelridorRestService), nameof(SendConfirmationSavedFilesToFileSystemAsync));
                }

                yield return response;
            }
        }

        /// <summary>
        /// Opens the content stream of a protected object version, passing task and feature ids as
        /// headers for this request.
        /// </summary>
        public Stream GetProtectedObjectVersionContent(string versionGuid, string taskGuid, string featureId)
        {
            var endpoint = $"{Constants.ProtectedObjectVersions.BaseEndpoint}/{versionGuid}/{Constants.ProtectedObjectVersions.Content}";

            var headers = new Dictionary<string, string>
            {
                [HttpHeaderKey.JALVEBEX_TASK_GUID] = taskGuid,
                [HttpHeaderKey.JALVEBEX_SERVICE_FEATURE_GUID] = featureId,
            };

            var stream = _restClient.GetStream(endpoint, headers);
            return stream;
        }

        /// <summary>
        /// Sends a batch of per-user service synchronization records in one POST; exceptions are
        /// logged and, like a null response or non-zero ErrorCode, give false.
        /// </summary>
        public bool ServiceUsersSynchronization(
            List<GuidAndValueListRecord<ServiceConfigSynchronizationRequest>> UserList)
        {
            try
            {
                var endpoint = "agent/users/service-synchronization";
                var response = _restClient.PostWithErrorResponse(endpoint, UserList);
                if (response != null && response.ErrorCode == 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(ServiceUsersSynchronization));
            }
            return false;
        }

        /// <summary>
        /// Synchronizes one user's service assignment; a null response or any ErrorCode other than
        /// 0 and the two tolerated cases below gives false.
        /// </summary>
        public bool ServiceUserSynchronization(string userGuid,
            ServiceConfigSynchronizationRequest request)
        {
            try
            {
                var endpoint = $"agent/users/{userGuid}/service-synchronization";
                var response = _restClient.PostWithErrorResponse(endpoint, request);
                if (response == null)
                {
                    return false;
                }

                if (response.ErrorCode == 0)
                {
                    return true;
                }

                // Not-found on UNASSIGN and already-assigned on ASSIGN are both taken as success
                // by this method.
                if (response.ErrorCode == (int)ServerErrorCode.UserNotFound &&
                    request.Operation == ServiceSynchronizationOperation.UNASSIGN)
                {
                    return true;
                }

                if (response.ErrorCode == (int)ServerErrorCode.UserAlreadyAssigned &&
                    request.Operation == ServiceSynchronizationOperation.ASSIGN)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(ServiceUserSynchronization));
            }

            return false;
        }

        /// <summary>
        /// Reconciles local service registrations with the server: creates missing services,
        /// upgrades older remote ones along with their features, drops local services that are
        /// older than the server's, then updates the agent record if its details differ, returning
        /// the kept services and the resulting agent name.
        /// </summary>
        public async Task<(ImmutableArray<ServiceProviderRegistration> Services, string AgentName)>
            SyncServiceProviderConfigurationAsync(ImmutableArray<ServiceProviderRegistration> services,
                SelridorSettings selridorSettings,
                CancellationToken cancellationToken = default)
        {
            // GetCloudServiceFromServerAsync retries until it succeeds, so this await can last
            // indefinitely while the server keeps failing; an exception there gives an empty list,
            // which makes every local service look new.
            var remoteServices = await GetCloudServiceFromServerAsync(cancellationToken);
            // Lookup keyed by ServiceName so duplicate remote names do not throw; only the first
            // match per name is used below.
            var remoteServiceLookup = remoteServices.ToLookup(svc => new ServiceName(svc.Name));

            // The agent details are read before any service changes so the comparison at the end
            // is against the state at the start of the sync.
            var originalAgentDetails = _restClient.Details;
            var toRemove = new HashSet<ServiceProviderRegistration>();
            // Records the remote name and guid for each local service that exists on the server
            // after this pass; services that could not be created are absent and so drop out of
            // the agent's service list.
            var serviceToNameAndGuid = new Dictionary<ServiceName, NameAndGuidListRecord>();
            foreach (var service in services)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Logger.Verbose("{Service} Syncing the service definition with the server", service.Registration.Metadata.Name);
                var metadata = service.Registration.Metadata;

                // Example: a local service at version 2.1 against a remote one at 2.0 is updated
                // on the server; at 2.0 against 2.1 it is removed from the returned list; equal
                // versions change nothing.
                var remoteService = remoteServiceLookup[metadata.Name].FirstOrDefault();
                // No remote service of this name: create it, then register all its features
                // against the new remote guid.
                if (remoteService == null)
                {
                    var setService =
                        new ServiceRequest
                        {
                            Name = metadata.Name.ToString(),
                            Version = service.Version.ToString(),
                            SettingKeys = metadata.SettingsTemplate.ToList(),
                        };
                    // SetCloudServiceAsync returns null on any failure, in which case the service
                    // is only logged and is not added to the name-and-guid map.
                    var details = await SetCloudServiceAsync(setService);
                    if (details == null)
                    {
                        Logger.Warning("{Service} Service could not be set on the server", service.Registration.Metadata.Name);
                    }
                    else
                    {
                        // The creation response is copied into a ServiceListRecord so
                        // UpsertServiceFeatureAsync can read the features the server already
                        // attached.
                        remoteService = new ServiceListRecord
                        {
                            Features = details.Features,
                            Version = details.Version,
                            Guid = details.Guid,
                            Name = details.Name
                        };
                        // Features are only added or updated after creation; removal of unknown
                        // remote features is not done for a newly created service.
                        await UpsertServiceFeatureAsync(service, remoteService);

                        serviceToNameAndGuid.Add(service.Registration.Metadata.Name, new NameAndGuidListRecord()
                        {
                            Guid = remoteService.Guid,
                            Name = remoteService.Name
                        });
                    }
                }
                else
                {
                    // The remote version string is parsed with Version, so a malformed string
                    // throws out of the whole sync.
                    var remoteVersion = new Version(remoteService.Version);
                    var localVersion = service.Version;

                    serviceToNameAndGuid.Add(service.Registration.Metadata.Name, new NameAndGuidListRecord()
                    {
                        Guid = remoteService.Guid,
                        Name = remoteService.Name
                    });

                    // A newer local version updates the remote service, then adds or updates local
                    // features and deletes remote features the local registration no longer
                    // declares.
                    if (localVersion > remoteVersion)
                    {
                        var setService =
                            new ServiceRequest
                            {
                                Name = metadata.Name.ToString(),
                                Version = service.Version.ToString(),
                                SettingKeys = metadata.SettingsTemplate.ToList(),
                            };
                        var details = await UpdateCloudServiceAsync(setService, remoteService.Guid);

                        if (details != null)
                        {
                            await UpsertServiceFeatureAsync(service, details);
                            await RemoveRemoteServiceFeaturesAsync(service, details);
                        }
                        else
                        {
                            Logger.Warning("{Service} Service could not be updated on the server", service.Registration.Metadata.Name);
                        }
                    }
                    else if (localVersion < remoteVersion)
                    {
                        // An older local version keeps the remote registration unchanged and
                        // excludes the service from the result, which the caller gets as the first
                        // tuple item.
                        toRemove.Add(service);
                        Logger.Warning("Service {name} is deprecated and requires an update.", service.Registration.Metadata.Name);
                    }
                }

            }

            // Keeps only services not marked for removal, in their original order.
            var existingServices = services.Where(svc => !toRemove.Contains(svc)).ToImmutableArray();

            // Starts from the request produced by ConfigurationService and overrides the name and
            // service list from the sync results.
            var updateAgentRequest = ConfigurationService.CreateNewAgentRequest();
            updateAgentRequest.Name = selridorSettings.AgentName;
            // Joins kept services with the name-and-guid map by name, so a kept service without a
            // map entry, such as one that failed creation, is left out of the agent's list.
            updateAgentRequest.Services = existingServices.Select(s => s.Registration.Metadata)
                .Join(serviceToNameAndGuid, o => o.Name, i => i.Key, (metadata, nameAndGuidValuePair) => nameAndGuidValuePair.Value).ToList();
            var agentName = selridorSettings.AgentName;
            // The agent update is sent only when a compared field differs; otherwise the
            // configured agent name is returned unchanged.
            if (ShouldUpdateAgentDetails(updateAgentRequest, originalAgentDetails))
            {
                agentName = await UpdateAgentAsync(updateAgentRequest, selridorSettings.AgentGuid);
            }
            return (existingServices, agentName);
        }

        /// <summary>
        /// Deletes a user by guid; true only for a response with ErrorCode 0.
        /// </summary>
        public async Task<bool> DeleteSelridorUserAsync(string selridorUserGuid)
        {
            var endpoint = "agent/users/" + selridorUserGuid;
            var response = await _restClient.DeleteWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Assigns a user to a service configuration using a path of the form
        /// agent/users/{user}/{config}; success is judged the same way as DeleteSelridorUserAsync.
        /// </summary>
        public async Task<bool> AddSelridorUserToServiceAsync(string selridorUserGuid,
            string serviceConfigGuid)
        {
            var endpoint = "agent/users/" + selridorUserGuid + "/" + serviceConfigGuid;
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Posts to the user's undelete endpoint with the same success check.
        /// </summary>
        public async Task<bool> UndeleteSelridorUserToServiceAsync(string selridorUserGuid)
        {
            var endpoint = "agent/users/" + selridorUserGuid + "/undelete";
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Deletes a group by guid; the group methods below mirror the user ones with a groups/
        /// prefix.
        /// </summary>
        public async Task<bool> DeleteSelridorGroupAsync(string selridorGroupGuid)
        {
            var endpoint = "groups/" + selridorGroupGuid;
            var response = await _restClient.DeleteWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> AddSelridorGroupToServiceAsync(string selridorGroupGuid,
            string serviceConfigGuid)
        {
            var endpoint = "groups/" + selridorGroupGuid + "/" + serviceConfigGuid;
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> UndeleteSelridorGroupToServiceAsync(string selridorGroupGuid)
        {
            var endpoint = "groups/" + selridorGroupGuid + "/undelete";
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Deletes a site by guid; the site methods below mirror the group ones with a sites/
        /// prefix.
        /// </summary>
        public async Task<bool> DeleteSelridorSiteAsync(string selridorSiteGuid)
        {
            var endpoint = "sites/" + selridorSiteGuid;
            var response = await _restClient.DeleteWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> AddSelridorSiteToServiceAsync(string selridorSiteGuid,
            string serviceConfigGuid)
        {
            var endpoint = "sites/" + selridorSiteGuid + "/" + serviceConfigGuid;
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> UndeleteSelridorSiteToServiceAsync(string selridorSiteGuid)
        {
            var endpoint = "sites/" + selridorSiteGuid + "/undelete";
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Tells the server the agent is starting by posting to its reset endpoint; unlike most
        /// methods here, failure throws ServerException instead of returning false.
        /// </summary>
        public async Task SignalAgentStartingAsync(string agentGuid)
        {
            var endpoint = "agent/agents/" + agentGuid + "/reset";
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            if (response == null || response.ErrorCode != 0)
            {
                // When there is no response at all, the exception carries error code 0 and a null
                // error response.
                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
            }
        }

        /// <summary>
        /// Posts a heartbeat for the agent and throws ServerException on a null response or a
        /// non-zero ErrorCode, like SignalAgentStartingAsync.
        /// </summary>
        public async Task SendHeartbeatAsync(string agentGuid)
        {
            var endpoint = "agent/agents/" + agentGuid + "/heartbeat";
            var response = await _restClient.PostWithErrorResponseAsync(endpoint, false);
            if (response == null || response.ErrorCode != 0)
            {
                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
            }
        }

        /// <summary>
        /// Fetches the server's service list, retrying until a response with content and ErrorCode
        /// 0 arrives; only an exception ends the loop early, and then an empty list is returned
        /// after logging.
        /// </summary>
        private async Task<List<ServiceListRecord>> GetCloudServiceFromServerAsync(CancellationToken? cancellationToken = default)
        {
            try
            {
                var url = "agent/services";
                RestResponseObject<List<ServiceListRecord>> restResponse = null;
                var initial = true;
                // The first request goes out immediately; each later attempt waits 30 seconds
                // first.
                while (restResponse?.Content == null || restResponse.ErrorCode != 0)
                {
                    if (!initial)
                    {
                        // This wait is given no cancellation token, so only the request itself can
                        // observe cancellation.
                        await Task.Delay(TimeSpan.FromSeconds(30));
                    }

                    restResponse =
                        await _restClient.SendRequestWithRestResponseAsync<object, List<ServiceListRecord>>(url,
                            HttpMethod.Get, null, null, true, cancellationToken);
                    initial = false;
                }

                return restResponse.Content;
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(GetCloudServiceFromServerAsync));
            }
            return new List<ServiceListRecord>();
        }

        /// <summary>
        /// PUTs the agent request to the agent's endpoint and returns the name in the server's
        /// answer, which becomes the agent name returned by the sync.
        /// </summary>
        private async Task<string> UpdateAgentAsync(AgentRequest updateAgentRequest, string agentGuid)
        {
            Logger.Information("Updating agent data");
            var urlBuilder = new UrlBuilder($"agent/agents/{agentGuid}");
            var responseObject = await _restClient.SendRequestAsync<AgentRequest, AgentDetails>(urlBuilder.Build(), HttpMethod.Put, updateAgentRequest);

            return responseObject.Name;
        }

        /// <summary>
        /// Returns true when name, OS, path, version or the set of service names differ between the
        /// new request and the server's agent details; an exception during the check also returns
        /// true, so the update is sent.
        /// </summary>
        private bool ShouldUpdateAgentDetails(AgentRequest currentDetails, AgentDetails agentDetails)
        {
            try
            {
                if (currentDetails.Name != agentDetails.Name)
                {
                    return true;
                }

                if (currentDetails.Os != agentDetails.Os)
                {
                    return true;

                }

                if (currentDetails.Path != agentDetails.Path)
                {
                    return true;

                }

                if (currentDetails.Version != agentDetails.Version)
                {
                    return true;

                }

                // With both lists present, a different count or any requested service whose name
                // is absent on the server means a change; with equal counts, names present only on
                // the server are not checked separately.
                if (currentDetails.Services != null && agentDetails.Services != null)
                {
                    if (currentDetails.Services.Count != agentDetails.Services.Count)
                    {
                        return true;

                    }

                    if (currentDetails.Services.Any(service =>
                        agentDetails.Services.All(s => s.Name != service.Name)))
                    {
                        return true;

                    }
                }
                else if ((currentDetails.Services != null && agentDetails.Services == null) ||
                         (currentDetails.Services == null && agentDetails.Services != null))
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "Can't check agent update", nameof(SelridorRestService), nameof(ShouldUpdateAgentDetails));
            }
            return true;
        }

        /// <summary>
        /// Updates one remote feature by guid; failure is logged but not returned, so the sync
        /// continues with the next feature.
        /// </summary>
        private async Task UpdateServiceFeatureAsync(
            ServiceFeatureUpdateRequest serviceFeatureUpdateRequest,
            string featureGuid)
        {
            try
            {
                var endpoint =
                    "agent/service-features/" + featureGuid;
                var restResponse =
                    await _restClient.SendRequestWithRestResponseAsync<ServiceFeatureUpdateRequest,
                        ServiceFeatureListRecord>(endpoint, HttpMethod.Put,
                        serviceFeatureUpdateRequest);
                if (restResponse?.Content != null && restResponse.ErrorCode == 0)
                {
                    return;
                }

                Logger.ErrorWithSource(
                    "Feature registration failed: {name}", nameof(SelridorRestService), nameof(UpdateServiceFeatureAsync), serviceFeatureUpdateRequest.Name);

            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(UpdateServiceFeatureAsync));
            }
        }

        /// <summary>
        /// Deletes each remote feature whose name is not among the registration's features; each
        /// deletion's exception is caught and logged so the rest still run.
        /// </summary>
        private async Task RemoveRemoteServiceFeaturesAsync(
            ServiceProviderRegistration registration, ServiceListRecord remoteService)
        {
            if (remoteService == null)
            {
                return;
            }

            // Names are compared as FeatureName values; for example remote features A, B, C
            // against local A, C delete only B.
            foreach (var feature in remoteService.Features.Where(feature =>
                registration.Features.All(f => f.Metadata.Name != new FeatureName(feature.Name))))
            {
                try
                {
                    var endpoint = "agent/service-features/" + feature.Guid;
                    await _restClient.DeleteWithErrorResponseAsync(endpoint, true);
                }
                catch (Exception e)
                {
                    Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(RemoveRemoteServiceFeaturesAsync));
                }

                // This line runs after the try block whether or not the delete succeeded, so it
                // also appears for features that failed to delete.
                Logger.Information("Remove deprecated feature: {feature}", feature.Name);
            }
        }

        /// <summary>
        /// Creates a remote feature; failures are logged only, so the caller cannot tell whether
        /// the feature now exists.
        /// </summary>
        private async Task SetCloudFeatureAsync(
            ServiceFeatureRequest serviceFeatureRequest)
        {
            try
            {
                var restResponse =
                    await _restClient
                        .SendRequestWithRestResponseAsync<ServiceFeatureRequest, ServiceFeatureListRecord>(
                            "agent/service-features", HttpMethod.Post, serviceFeatureRequest);
                if (restResponse?.Content != null && restResponse.ErrorCode == 0)
                {
                    return;
                }

                Logger.ErrorWithSource("feature registration failed {name}", nameof(SelridorRestService), nameof(SetCloudFeatureAsync), serviceFeatureRequest.Name);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SetCloudFeatureAsync));
            }
        }

        /// <summary>
        /// Creates a remote service and returns its record, or null after logging on a failed
        /// response or exception.
        /// </summary>
        private async Task<ServiceListRecord> SetCloudServiceAsync(ServiceRequest serviceRequest)
        {
            try
            {
                var restResponse =
                    await _restClient.SendRequestWithRestResponseAsync<ServiceRequest, ServiceListRecord>("agent/services", HttpMethod.Post, serviceRequest);
                if (restResponse?.Content != null && restResponse.ErrorCode == 0)
                {
                    return restResponse.Content;
                }

                Logger.ErrorWithSource(
                    "Service registration failed: {name}", nameof(SelridorRestService), nameof(SetCloudServiceAsync), serviceRequest.Name);

            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SetCloudServiceAsync));
            }

            return null;
        }

        /// <summary>
        /// Updates a remote service by guid and returns the updated record, or null on failure,
        /// which the sync logs as a warning.
        /// </summary>
        private async Task<ServiceListRecord> UpdateCloudServiceAsync(ServiceRequest serviceRequest, string guid)
        {
            try
            {
                var endpoint = "agent/services/" + guid;
                var restResponse =
                    await _restClient.SendRequestWithRestResponseAsync<ServiceRequest, ServiceListRecord>(endpoint, HttpMethod.Put, serviceRequest);
                if (restResponse?.Content != null && restResponse.ErrorCode == 0)
                {
                    return restResponse.Content;
                }

                Logger.ErrorWithSource(
                    "Service registration failed: {name}", nameof(SelridorRestService), nameof(UpdateCloudServiceAsync), serviceRequest.Name);

            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(UpdateCloudServiceAsync));
            }

            return null;
        }

        /// <summary>
        /// For each local feature, updates the remote feature of the same name by its guid, or
        /// creates it under the remote service if none exists; remote features unknown locally are
        /// left alone here.
        /// </summary>
        private async Task UpsertServiceFeatureAsync(ServiceProviderRegistration provider, ServiceListRecord remoteService)
        {
            // Lookup by FeatureName tolerates duplicate remote names; only the first match is
            // updated.
            var remoteFeatureLookup = remoteService.Features.ToLookup(f => new FeatureName(f.Name));
            foreach (var feature in provider
                .Features)
            {
                var newFeatureDetails = remoteFeatureLookup[feature.Metadata.Name].FirstOrDefault();
                if (newFeatureDetails == null)
                {
                    var serviceFeatureRequest = new ServiceFeatureRequest
                    {
                        Name = feature.Metadata.Name.ToString(),
                        Service =
                           new NameAndGuidListRecord { Name = remoteService.Name, Guid = remoteService.Guid },
                        RequestParameterKeys = feature.Metadata.RequestParameterKeys.ToList(),
                        RequiresRequestParameters = feature.Metadata.AreParametersRequired,
                    };
                    await SetCloudFeatureAsync(serviceFeatureRequest);
                }
                else
                {
                    var serviceFeatureUpdateRequest = new ServiceFeatureUpdateRequest
                    {
                        Name = feature.Metadata.Name.ToString(),
                        RequestParameterKeys = feature.Metadata.RequestParameterKeys.ToList(),
                        RequiresRequestParameters = feature.Metadata.AreParametersRequired,
                    };
                    await UpdateServiceFeatureAsync(
                        serviceFeatureUpdateRequest, newFeatureDetails.Guid);
                }
            }
        }

        /// <summary>
        /// Maps a raw server error code onto SelridorErrorCodes, turning any value not defined in
        /// the enum into Other so callers only see known cases.
        /// </summary>
        private SelridorErrorCodes GetSelridorErrorCode(int errorCode)
        {
            if (!System.Enum.IsDefined(typeof(SelridorErrorCodes), errorCode))
            {
                return SelridorErrorCodes.Other;
            }

            return (SelridorErrorCodes)errorCode;
        }

        /// <summary>
        /// Reads the server version from the version endpoint, returning the Value of the wrapper
        /// object.
        /// </summary>
        public string GetServerVersion()
        {
            var endpoint = $"version";
            var result = _restClient.SendRequest<ValueDTO<string>, string>(endpoint, HttpMethod.Get);
            return result.Value;
        }

        /// <summary>
        /// Async version of GetServerVersion; the request is sent with null body and default
        /// headers.
        /// </summary>
        public async Task<string> GetServerVersionAsync(CancellationToken? cancellationToken = null)
        {
            var endpoint = $"version";
            var result = await _restClient.SendRequestAsync<string, ValueDTO<string>>(endpoint, HttpMethod.Get, null, default, true, cancellationToken);
            return result.Value;
        }

        /// <summary>
        /// Creates a container-type protected object after validating the request; returns the
        /// created details or null if the server call fails.
        /// </summary>
        public ProtectedObjectDetails CreateProtectedObject(ProtectedObjectRequest body)
        {
            // Body, parent, parent guid and name are all required, each with its own
            // ArgumentNullException.
            if (body == null)
                throw new ArgumentNullException("body");
            if (body.Parent == null)
                throw new ArgumentNullException("Parent");
            if (body.Parent.Guid == null)
                throw new ArgumentNullException("Guid");
            if (body.Name == null)
                throw new ArgumentNullException("Name");

            // Names must be 1 to 400 characters, checked before any slash is replaced, so a
            // 400-character name with slashes passes even though the sent name is longer.
            const int MaxNameLength = 400;
            if (body.Name.Length == 0 || body.Name.Length > MaxNameLength)
            {
                throw new ArgumentOutOfRangeException($"Field '{nameof(body.Name)}' size must be between {1} and {MaxNameLength}");
            }
            // Each slash becomes the literal %2F, so "a/b" is sent as "a%2Fb"; this changes the
            // caller's body object in place.
            if (body.Name.Contains("/")) body.Name = body.Name.Replace("/", "%2F");
            // Only DIRECTORY, SHAREPOINT_LIB_DIRECTORY, SHAREPOINT_LIST and
            // SHAREPOINT_PAGE_DIRECTORY are accepted; any other type throws before a request is
            // sent.
            if (body.Type != FileType.DIRECTORY && body.Type != FileType.SHAREPOINT_LIB_DIRECTORY &&
                body.Type != FileType.SHAREPOINT_LIST && body.Type != FileType.SHAREPOINT_PAGE_DIRECTORY)
            {
                throw new ArgumentException("Only directories allowed for now.", nameof(body.Type));
            }

            var endpoint = Constants.ProtectedObjects.BaseEndpoint;

            ProtectedObjectDetails result = null;
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, ProtectedObjectRequest>(endpoint, HttpMethod.Post, body, null, false);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                result = response.Content;
            }

            return result;
        }

        /// <summary>
        /// Streams every protected object matching the search by requesting pages of chunkSize
        /// starting at page 1 until a page comes back short or the search fails.
        /// </summary>
        public async IAsyncEnumerable<ProtectedObjectDetails> GetAllProtectedObjectsAsync(ProtectedObjectUserSearchRequest request, uint chunkSize, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A chunk size of 0 is rejected because every page would count as short and the loop's
            // stop rule would be meaningless.
            if (chunkSize == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkSize), $"Field '{nameof(chunkSize)}' size must be at least 1");
            }

            uint page = 1;
            List<ProtectedObjectDetails> contentResult = null;
            // Example: with chunkSize 50 and 112 matches, pages of 50, 50 and 12 are fetched; with
            // exactly 100 matches a third request returns an empty page and ends the loop. A
            // failed page (null) also ends it silently.
            do
            {
                contentResult =
                    await SearchProtectedObjectAsync(request, chunkSize, page++, null, cancellationToken);
                if (contentResult != null)
                {
                    foreach (var element in contentResult)
                    {
                        yield return element;
                    }
                }
            }
            while (contentResult != null && contentResult.Count == chunkSize);
        }

        /// <summary>
        /// Gets one protected object; pointInTime is always added as a query parameter, so the
        /// default sends pointintime=0.
        /// </summary>
        public async Task<ProtectedObjectDetails> GetProtectedObjectAsync(string guid, long pointInTime = 0)
        {
            var urlBuilder = new UrlBuilder($"{Constants.ProtectedObjects.BaseEndpoint}/{guid}");
            urlBuilder.AddParam(QueryStringKey.pointintime, pointInTime.ToString());

            var responseObject = await _restClient.SendRequestAsync<object, ProtectedObjectDetails>(urlBuilder.Build(), HttpMethod.Get);
            return responseObject;
        }

        /// <summary>
        /// Streams the direct children of a protected object (Recursive false), optionally at a
        /// point in time, fetching pages of size until a short or empty page.
        /// </summary>
        public async IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectChildrenAsync(string guid, long? point_In_Time = null, uint size = 100)
        {
            uint page = 0;

            var request = new ProtectedObjectUserSearchRequest()
            {
                Parent = new NameAndGuidListRecord
                {
                    Guid = guid
                },
                PointInTime = point_In_Time,
                Recursive = false,
            };

            List<ProtectedObjectDetails> data;
            do
            {
                // Page is incremented before the request, so the first page requested is 1,
                // matching GetAllProtectedObjectsAsync.
                page++;
                data = await SearchProtectedObjectAsync(request, size, page);

                foreach (var obj in data.OrEmptyIfNull())
                {
                    yield return obj;
                }
            }
            while (data.OrEmptyIfNull().Any() && data.Count == size);
        }

        /// <summary>
        /// Renames or moves a protected object as described by a file change, returning true when
        /// nothing needs to change, when the PATCH succeeds, and false otherwise.
        /// </summary>
        public bool MoveProtectedObject<ItemType>(FileChange<ItemType> fileChange, List<Element> selridorFiles)
        {
            try
            {
                var newFile = fileChange.SelridorFile;
                var oldFile = fileChange.OldSelridorFile;

                // No previous server file means there is nothing to move on the server, so the
                // change counts as done.
                if (oldFile == null)
                {
                    return true;
                }

                // Same path and display name means neither a move nor a rename is needed.
                if (oldFile.Path == newFile.Path && oldFile.DisplayName == newFile.DisplayName)
                    return true;

                string parentGuid = null;
                // The new parent is found by matching an element's FullPath to the new file's
                // Path; if the parent is not in the supplied list the move cannot be addressed and
                // false is returned.
                var newParent = selridorFiles.FirstOrDefault(p => p.FullPath.Equals(newFile.Path));
                if (newParent != null)
                {
                    parentGuid = newParent.Guid;
                }
                else
                {
                    return false;
                }

                // One PATCH carries both the new display name and the new parent guid, so a rename
                // and a move are sent together.
                var body = new RenameRequest(newFile.DisplayName, parentGuid);
                var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{fileChange.OldSelridorFile.Guid}";
                var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, RenameRequest>(endpoint,
                    new HttpMethod("PATCH"), body, null, true);
                if (response != null && response.Content != null && response.ErrorCode == 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(MoveProtectedObject));
            }
            return false;
        }

        /// <summary>
        /// Same rules as the generic overload, but the caller supplies the new parent element
        /// directly instead of a list to search.
        /// </summary>
        public bool MoveProtectedObject(Element newFile, Element oldFile, Element newParent)
        {
            try
            {
                if (oldFile == null)
                {
                    return true;
                }

                if (oldFile.Path == newFile.Path && oldFile.DisplayName == newFile.DisplayName)
                    return true;

                if (newParent == null)
                {
                    return false;
                }
                var parentGuid = newParent.Guid;

                var body = new RenameRequest(newFile.DisplayName, parentGuid);
                var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{oldFile.Guid}";
                var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, RenameRequest>(endpoint,
                    new HttpMethod("PATCH"), body, null, true);
                if (response != null && response.Content != null && response.ErrorCode == 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(MoveProtectedObject));
            }
            return false;
        }

        /// <summary>
        /// PATCHes a name and parent onto an object by id without any precheck, returning the
        /// updated details or null.
        /// </summary>
        public ProtectedObjectDetails MoveProtectedObject(string newFileName, string parentGuid, string fileId)
        {
            var body = new RenameRequest(newFileName, parentGuid);
            var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{fileId}";
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, RenameRequest>(endpoint,
                new HttpMethod("PATCH"), body, null, true);
            if (response != null && response.Content != null && response.ErrorCode == 0)
            {
                return response.Content;
            }
            return null;
        }

        /// <summary>
        /// Sends any request body as a PATCH to a protected object and returns the updated details,
        /// or null on failure.
        /// </summary>
        public ProtectedObjectDetails PatchProtectedObject<Trequest>(Trequest request, string objectId)
        {
            var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{objectId}";
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, Trequest>(endpoint,
                new HttpMethod("PATCH"), request, null, true);
            if (response != null && response.Content != null && response.ErrorCode == 0)
            {
                return response.Content;
            }
            return null;
        }

        /// <summary>
        /// Runs one page of a protected-object search, defaulting to 30 items on page 1; returns
        /// the page, or null when the request fails, which the paging methods treat as the end.
        /// </summary>
        public async Task<List<ProtectedObjectDetails>> SearchProtectedObjectAsync(ProtectedObjectUserSearchRequest body, uint size = (uint)30, uint page = (uint)1, string sortBy = null, CancellationToken? cancellationToken = default)
        {
            if (body == null)
                throw new ArgumentNullException("body");

            var maxNameLength = 400;
            // The name length rule applies only when a name is given; null means no name filter,
            // while an empty string is rejected.
            if (body.Name != null)
                if (body.Name.Length == 0 || body.Name.LongCount() > maxNameLength)
                {
                    throw new ArgumentException($"Field '{nameof(body.Name)}' size must be between {1} and {maxNameLength}");
                }

            // Size and page always go in the query string; sortBy is added only when not null.
            var urlBuilder = new UrlBuilder($"{Constants.ProtectedObjects.BaseEndpoint}/{Constants.ProtectedObjects.Search}");
            urlBuilder.AddParam(QueryStringKey.size, size.ToString());
            urlBuilder.AddParam(QueryStringKey.page, page.ToString());
            if (sortBy != null)
            {
                urlBuilder.AddParam(QueryStringKey.sortBy, sortBy);
            }

            var response = await _restClient.SendRequestWithRestResponseAsync<ProtectedObjectUserSearchRequest, List<ProtectedObjectDetails>>(urlBuilder.Build(), HttpMethod.Post, body, null, false, cancellationToken);

            if (response?.Content != null && response.ErrorCode == 0)
            {
                return response.Content;
            }
            return null;
        }

        /// <summary>
        /// Synchronous PATCH of a protected object by guid; a blank guid or null body throws, and a
        /// failed request gives null.
        /// </summary>
        public ProtectedObjectDetails UpdateProtectedObject(string guid, ProtectedObjectsPatchRequest body, CancellationToken? cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentNullException("guid");
            if (body == null)
                throw new ArgumentNullException("body");

            var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{guid}";

            ProtectedObjectDetails result = null;
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, ProtectedObjectsPatchRequest>(endpoint, new HttpMethod("PATCH"), body, null, true, cancellationToken);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                result = response.Content;
            }

            return result;
        }

        /// <summary>
        /// Async counterpart of UpdateProtectedObject with the same validation and null-on-failure
        /// result.
        /// </summary>
        public async Task<ProtectedObjectDetails> UpdateProtectedObjectAsync(string guid, ProtectedObjectsPatchRequest body, CancellationToken? cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentNullException(nameof(guid));
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            var endpoint = $"{Constants.ProtectedObjects.BaseEndpoint}/{guid}";

            var response = await _restClient.SendRequestWithRestResponseAsync <ProtectedObjectsPatchRequest, ProtectedObjectDetails> (endpoint, new HttpMethod("PATCH"), body, null, true, cancellationToken);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                return response.Content;
            }

            return null;
        }

        /// <summary>
        /// Deletes a task's optional properties; true only when the response has content and
        /// ErrorCode 0, and exceptions are logged and give false.
        /// </summary>
        public bool DeleteOptionalProperties(string taskGuid)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException($"Field '{nameof(taskGuid)}' cannot be null, empty or consists only of white-space characters");

            var response = false;
            try
            {
                var endpoint =
                    $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Settings}/{Constants.AgentTasks.OptionalProperties}";
                var res = _restClient.DeleteWithErrorResponse(endpoint, true);
                if (res?.Content != null && res.ErrorCode == 0)
                {
                    response = true;
                }
            }
            catch (Exception e)
            {
                response = false;
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(DeleteOptionalProperties));
            }

            return response;
        }

        /// <summary>
        /// Asks the server for the next task for an agent, sending the agent guid as a header; null
        /// means no task or a failed request, which callers cannot tell apart.
        /// </summary>
        public TaskDetailsForAgent GetNextTask(string agentGuid)
        {
            TaskDetailsForAgent result = null;
            try
            {
                var headers = new Dictionary<string, string>
                {
                    [HttpHeaderKey.JALVEBEX_AGENT_GUID] = agentGuid
                };
                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{Constants.AgentTasks.Next}";
                var response = _restClient.SendRequestWithRestResponse<TaskDetailsForAgent, object>(endpoint, HttpMethod.Get, null, headers);
                if (response?.Content != null && response.ErrorCode == 0)
                {
                    result = response.Content;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(GetNextTask));
            }

            return result;
        }

        /// <summary>
        /// Like GetNextTask but also returns a mapped error code, so callers can tell a successful
        /// fetch, an incompatible agent version and everything else.
        /// </summary>
        public async Task<(TaskDetailsForAgent, SelridorErrorCodes)> GetNextTaskAsync(string agentGuid = null)
        {
            try
            {
                var headers = new Dictionary<string, string>
                {
                    [HttpHeaderKey.JALVEBEX_AGENT_GUID] = agentGuid
                };
                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{Constants.AgentTasks.Next}";
                var response = await _restClient.SendRequestWithRestResponseAsync<object, TaskDetailsForAgent>(endpoint, HttpMethod.Get, null, headers);

                // The raw code is mapped first so that unknown codes become Other before the
                // checks below.
                var selridorError = GetSelridorErrorCode(response.ErrorCode);

                if (response?.Content != null && selridorError == SelridorErrorCodes.Success)
                {
                    return (response.Content, selridorError);
                }

                // An incompatible version is reported on its own so the caller can react to it;
                // every other failure, including exceptions, collapses to (null, Other).
                if (selridorError == SelridorErrorCodes.IncompatibleAgentVersion)
                {
                    return (null, selridorError);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(GetNextTaskAsync));
            }

            return (null, SelridorErrorCodes.Other);
        }

        /// <summary>
        /// Reads a task's optional properties as a string dictionary, or null when the request
        /// fails; a blank guid throws.
        /// </summary>
        public Dictionary<string, string> GetOptionalProperties(string taskGuid)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException(nameof(taskGuid));

            var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Settings}/{Constants.AgentTasks.OptionalProperties}";

            Dictionary<string, string> result = null;
            var response = _restClient.SendRequestWithRestResponse<Dictionary<string, string>, object>(endpoint, HttpMethod.Get);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                result = response.Content;
            }

            return result;
        }

        /// <summary>
        /// Reads a task's state, or null when the request fails; a blank guid throws.
        /// </summary>
        public TaskStateResponse GetTaskState(string taskGuid)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException(nameof(taskGuid));

            var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.State}";

            TaskStateResponse result = null;
            var response = _restClient.SendRequestWithRestResponse<TaskStateResponse, object>(endpoint, HttpMethod.Get);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                result = response.Content;
            }

            return result;
        }

        /// <summary>
        /// Posts agent log entries for a task; true for ErrorCode 0, false for any other code or
        /// any exception, and exceptions are not logged here.
        /// </summary>
        public bool SendAgentLogs(string taskGuid, IEnumerable<TaskAgentLog> logs)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException($"Field '{nameof(taskGuid)}' cannot be null, empty or consists only of white-space characters");

            bool response;
            try
            {
                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Logs}";
                var res = _restClient.SendRequestWithRestResponse<DTO.Response.ErrorResponse, IEnumerable<TaskAgentLog>>(endpoint, HttpMethod.Post, logs);
                if (res.ErrorCode == 0)
                {
                    response = true;
                }
                else
                {
                    response = false;
                }
            }
            catch (Exception)
            {
                response = false;
            }

            return response;
        }

        /// <summary>
        /// PATCHes optional properties for a task; true only for ErrorCode 0, with exceptions
        /// logged and reported as false.
        /// </summary>
        public async Task<bool> SendOptionalPropertiesAsync(string taskGuid, Dictionary<string, string> optionalProperties)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException($"Field '{nameof(taskGuid)}' cannot be null, empty or consists only of white-space characters");

            var result = false;

            try
            {
                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Settings}/{Constants.AgentTasks.OptionalProperties}";
                var body = await _restClient.SendRequestWithRestResponseAsync<object, DTO.Response.ErrorResponse>(endpoint, new HttpMethod("PATCH"), optionalProperties);
                if (body.ErrorCode == 0)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SendOptionalPropertiesAsync));
            }

            return result;
        }

        /// <summary>
        /// Sends a plain progress percentage; the argument checks are outside the try block, so bad
        /// input throws to the caller, while request exceptions are logged and give null.
        /// </summary>
        public RestResponseObject<DTO.Response.ErrorResponse> SendTaskProgress(string taskGuid, long progress)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException($"Field '{nameof(taskGuid)}' cannot be null, empty or consists only of white-space characters");

            // Progress must lie in the inclusive range 0 to 100.
            if (progress < 0 || progress > 100)
                throw new ArgumentOutOfRangeException(nameof(progress));

            RestResponseObject<DTO.Response.ErrorResponse> response = null;
            try
            {
                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Progress}";
                var body = new ValueDTO<long> { Value = progress };
                response = _restClient.SendRequestWithRestResponse<DTO.Response.ErrorResponse, ValueDTO<long>>(endpoint, HttpMethod.Put, body);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SendTaskProgress));
            }

            return response;
        }

        /// <summary>
        /// Turns a success count and total into a percentage and sends it through the percentage
        /// overload.
        /// </summary>
        public RestResponseObject<DTO.Response.ErrorResponse> SendTaskProgress(string taskGuid, int success, int total)
        {
            if (success < 0)
                throw new ArgumentOutOfRangeException(nameof(success));

            if (total < 0)
                throw new ArgumentOutOfRangeException(nameof(total));

            // success greater than total would give more than 100 percent, which the other
            // overload rejects.
            if (success > total)
                throw new ArgumentException($"Success cannot be greater than total");

            byte progress;
            // Equal counts always mean 100, which also covers 0 of 0 and avoids dividing by zero.
            if (success == total)
            {
                progress = 100;
            }
            else
            {
                // Decimal division then floor: 3 of 8 gives 37.5, sent as 37; 199 of 200 gives
                // 99.5, sent as 99, so 100 is reached only when success equals total.
                progress = (byte)Math.Floor((decimal)success / total * 100.0m);
            }

            return SendTaskProgress(taskGuid, progress);
        }

        /// <summary>
        /// Derives progress from diagnostic counters, where skipped objects are removed from the
        /// total, and sends it with detailed counts to the task's progress endpoint.
        /// </summary>
        public async Task<RestResponseObject<DTO.Response.ErrorResponse>> SendTaskProgressAsync(CancellationToken token, DiagnosticData data)
        {
            // Failed objects count as finished, so progress measures handled objects, not only
            // successful ones.
            var finishedCount = data.Counter.SuccessfulObjects + data.Counter.FailedObjects;
            int progress;
            // Example: 10 objects with 2 skipped leaves 8; when successes plus failures reach 8
            // progress is 100. With 3 successes and 1 failure it is 4 / 8, or 50.
            if (finishedCount == data.Total.ObjectCount - data.Counter.TotalSkippedObjects)
            {
                progress = 100;
            }
            else
            {
                // A zero object count gives 0 here, though zero objects with nothing skipped and
                // nothing finished already matched the 100 branch above.
                progress = data.Total.ObjectCount switch
                {
                    0 => 0,
                    _ => (int)(byte)Math.Floor((decimal)finishedCount / (decimal)(data.Total.ObjectCount -
                                                   data.Counter.TotalSkippedObjects) * 100.0m),
                };
            }

            // The detailed counts are sent alongside the percentage so the server sees sizes,
            // skips and directory counts as well.
            var details = new ProgressDetails(
                data.Total.Size,
                data.Counter.TotalSkippedSize,
                data.Total.ObjectCount,
                data.Counter.TotalSkippedObjects,
                data.Total.DirectoryCount,
                data.Counter.SuccessfulObjects,
                data.Counter.FailedObjects,
                data.Counter.ProcessedDirectories);

            Logger.Information("Task progress: {progress}%", progress);

            return await SendTaskProgressAsync(token, data.TaskId, details, progress);
        }

        /// <summary>
        /// Sends a PROGRESS record with details; unlike the synchronous overload, the argument
        /// checks sit inside the try block, so a blank id or out-of-range value is logged and
        /// returns null instead of throwing.
        /// </summary>
        public async Task<RestResponseObject<DTO.Response.ErrorResponse>> SendTaskProgressAsync(CancellationToken token, string taskId, ProgressDetails data, long progress)
        {
            RestResponseObject<DTO.Response.ErrorResponse> response = null;

            try
            {
                if (string.IsNullOrWhiteSpace(taskId))
                    throw new ArgumentException($"Field '{nameof(taskId)}' cannot be null, empty or consists only of white-space characters");

                if (progress < 0 || progress > 100)
                    throw new ArgumentOutOfRangeException(nameof(progress));

                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskId}/{Constants.AgentTasks.Progress}";
                var body = new ProgressDTO { Value = progress, Type = "PROGRESS", ProgressDetails = data };
                response = await  _restClient.SendRequestWithRestResponseAsync<ProgressDTO, DTO.Response.ErrorResponse>(endpoint, HttpMethod.Put, body, null, true, token);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SendTaskProgressAsync));
            }

            return response;
        }

        /// <summary>
        /// PUTs the new task state and returns the server's ErrorCode; -99999 is returned when
        /// there is no response or an exception was caught.
        /// </summary>
        public async Task<int> SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken cancellationToken)
        {
            try
            {
                var endpoint = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.State}";
                // Each call waits one second before sending the state, and this wait does not
                // observe the cancellation token.
                await Task.Delay(TimeSpan.FromSeconds(1));
                var response = await _restClient.PutWithErrorResponseAsync(endpoint, state, null, true, cancellationToken);
                if (response != null)
                {
                    return response.ErrorCode;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SendTaskStateAsync));
            }

            return -99999;
        }

        /// <summary>
        /// Gets the root directory of a user or, for TaskType.SITE, of a site; null when the
        /// request fails.
        /// </summary>
        public ProtectedObjectDetails GetRootDirectory(string guid, TaskType taskType = TaskType.USER)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentException(nameof(guid));

            var endpoint = taskType == TaskType.SITE
                ? $"sites/{guid}/root-directory"
                : $"{Constants.Users.BaseEndpoint}/{guid}/{Constants.Users.RootDirectory}";

            ProtectedObjectDetails result = null;
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, object>(endpoint, HttpMethod.Get);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                result = response.Content;
            }

            return result;
        }

        /// <summary>
        /// Gets the root directory's children for a user or site; a failed request returns an empty
        /// list rather than null.
        /// </summary>
        public List<ProtectedObjectDetails> GetRootDirectoryChildren(string guid, TaskType taskType = TaskType.USER)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentException(nameof(guid));

            var endpoint = taskType == TaskType.SITE
                ? $"sites/{guid}/root-directory/children"
                : $"{Constants.Users.BaseEndpoint}/{guid}/{Constants.Users.RootDirectory}/{Constants.Users.Children}";

            var result = new List<ProtectedObjectDetails>();
            var response = _restClient.SendRequestWithRestResponse<List<ProtectedObjectDetails>, object>(endpoint, HttpMethod.Get);
            if (response?.Content != null && response.ErrorCode == 0)
            {
                result = response.Content;
            }

            return result;
        }

        /// <summary>
        /// Posts a batch of unprotected objects to the delete endpoint; true only when ErrorCode is
        /// 0 and the response has content.
        /// </summary>
        public async Task<bool> DeleteUnprotectedObjectAsync(IEnumerable<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default)
        {
            var endpoint =
                $"{Constants.UnprotectedObjects.BaseEndpoint}/{Constants.UnprotectedObjects.Delete}";

            var result = await _restClient
                .SendRequestWithRestResponseAsync<IEnumerable<UnprotectedObjectRequest>, object>
                    (endpoint, HttpMethod.Post, body, token: cancellationToken);

            return result.ErrorCode == 0 && result.Content != null;
        }

        /// <summary>
        /// Streams all unprotected objects, optionally filtered by type, in pages of 25 until a
        /// short page or a failed request.
        /// </summary>
        public async IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(IEnumerable<string> types = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var page = 0u;
            const int chunkSize = 25;

            RestResponseObject<IEnumerable<UnprotectedObjectRequest>> response = null;
            do
            {
                var urlBuilder = new UrlBuilder(
                    Constants.UnprotectedObjects.BaseEndpoint);
                // The page counter starts at 0 and is incremented before use, so the first request
                // asks for page 1.
                urlBuilder.AddParam(QueryStringKey.page, unchecked(++page).ToString());
                urlBuilder.AddParam(QueryStringKey.size, (chunkSize).ToString());

                if (types.OrEmptyIfNull().Any())
                {
                    // Types are de-duplicated and joined with commas, so ["a", "b", "a"] is sent
                    // as type=a,b; a null or empty list sends no filter.
                    urlBuilder.AddParam(QueryStringKey.type, string.Join(",", types.Distinct()));
                }

                response = await _restClient
                    .SendRequestWithRestResponseAsync<object, IEnumerable<UnprotectedObjectRequest>>
                        (urlBuilder.Build(), HttpMethod.Get, token: cancellationToken);

                // A failed page ends the stream without an exception, after the items of earlier
                // pages have already been yielded.
                if (response?.Content == null || response.ErrorCode != 0)
                {
                    yield break;
                }

                foreach (var element in response.Content)
                {
                    yield return element;
                }
            } while (response.Content.OrEmptyIfNull().Count() == chunkSize);
        }

        /// <summary>
        /// Posts new unprotected objects in one request; true only for content with ErrorCode 0.
        /// </summary>
        public async Task<bool> SendUnprotectedObjectsAsync(IEnumerable<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default)
        {
            var endpoint =
                $"{Constants.UnprotectedObjects.BaseEndpoint}";

            var result = await _restClient
                .SendRequestWithRestResponseAsync<IEnumerable<UnprotectedObjectRequest>, object>
                    (endpoint, HttpMethod.Post, body, token: cancellationToken);

            return result?.Content != null && result.ErrorCode == 0;
        }

        /// <summary>
        /// Posts SharePoint site metadata to sites/metadata; true for a response with ErrorCode 0.
        /// </summary>
        public async Task<bool> AddSharePointSiteAsync(SiteSharePointRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await _restClient
                .PostWithErrorResponseAsync("sites/metadata", request);

            return response != null && response.ErrorCode == 0;
        }

        public Task<bool> AddSharePointPagesAsync(IEnumerable<PageSharePointRequest> item,
            CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads a site's metadata record and deserializes its SiteMetadata JSON string into
        /// SharePointSiteDetails; a missing content object throws SiteNotFoundException for the
        /// site id.
        /// </summary>
        public async Task<SharePointSiteDetails> GetSharePointSiteDetailsAsync(string siteId,
            CancellationToken? cancellationToken = default)
        {
            var endpoint = $"sites/{siteId}/metadata";
            var response = await _restClient
                .SendRequestWithRestResponseAsync<object, SiteSharePointResponse>(endpoint, HttpMethod.Get, null,
                    null, false, cancellationToken);

            if (response.Content == null) throw new SiteNotFoundException(siteId);

            return
                JsonConvert.DeserializeObject<SharePointSiteDetails>(response?.Content.SiteMetadata);
        }

        /// <summary>
        /// Posts a batch of SharePoint sites to the sites endpoint; true for a response with
        /// ErrorCode 0.
        /// </summary>
        public async Task<bool> AddSharePointSitesAsync(IEnumerable<SharePointSiteRequest> site, CancellationToken cancellationToken = default)
        {
            var endpoint = "sites";
            var response = await _restClient
                .PostWithErrorResponseAsync(endpoint, site);

            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Streams all SharePoint sites in pages of 25, using the same page counting and stop rule
        /// as GetAllUnprotectedObjectsAsync.
        /// </summary>
        public async IAsyncEnumerable<SharePointSiteResponse> GetSharePointSitesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var page = 0u;
            const int chunkSize = 25;

            RestResponseObject<IEnumerable<SharePointSiteResponse>> response = null;
            do
            {
                var urlBuilder = new UrlBuilder("sites");
                urlBuilder.AddParam(QueryStringKey.page, unchecked(++page).ToString());
                urlBuilder.AddParam(QueryStringKey.size, (chunkSize).ToString());

                response = await _restClient
                    .SendRequestWithRestResponseAsync<object, IEnumerable<SharePointSiteResponse>>
                        (urlBuilder.Build(), HttpMethod.Get, token: cancellationToken);

                if (response?.Content == null || response.ErrorCode != 0)
                {
                    yield break;
                }

                foreach (var element in response.Content)
                {
                    yield return element;
                }
            } while (response.Content.OrEmptyIfNull().Count() == chunkSize);
        }
    }
}
