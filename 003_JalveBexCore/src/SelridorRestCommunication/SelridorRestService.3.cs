/*
 * Wraps a REST client (`_restClient`) to talk to the server about four things: registering agent
 * services and their features, creating, reading, searching, updating and moving protected
 * objects, polling agent tasks, and reporting task settings, logs and progress. Each method builds
 * a relative URL from endpoint constants and ids, sends one request, and reads `ErrorCode` and
 * `Content` from the wrapped response. Failures are handled in three ways: some methods throw
 * `ServerException`, some return null or false, and some only log. Where handled, the
 * agent-task-cancelled code always becomes a `SelridorTaskCanceledException` rather than a null
 * result. The async enumerators page through search and children calls until a page comes back
 * shorter than the requested size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Logging;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Services;
using Serilog;
using Constants = JalveBex.Core.SelridorRestCommunication.Constants;
using FileType = JalveBex.Core.SelridorRestCommunication.Enum.FileType;

namespace JalveBex.Core.SelridorRestCommunication
{
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks,
        IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        /// <summary>
        /// Fire-and-forget feature creation: success needs both a non-null body and error code 0,
        /// and every other outcome, including exceptions, is only logged, so callers such as
        /// `UpsertServiceFeatureAsync` carry on with the next feature.
        /// </summary>
        private async Task SetCloudFeatureAsync(ServiceFeatureRequest serviceFeatureRequest)
        {
            try
            {
                var response =
                    await _restClient.SendRequestWithRestResponseAsync<ServiceFeatureRequest, ServiceFeatureListRecord>(
                        "agent/service-features", HttpMethod.Post, serviceFeatureRequest);

                // A zero error code with an empty body still counts as a failure and is logged
                // below.
                if (response?.Content != null && response.ErrorCode == 0)
                    return;

                Logger.ErrorWithSource("feature registration failed {name}", nameof(SelridorRestService),
                    nameof(SetCloudFeatureAsync), serviceFeatureRequest.Name);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SetCloudFeatureAsync));
            }
        }

        /// <summary>
        /// Registers a new service by POST and returns the server's record, or null on a non-zero
        /// code, a missing body or any exception; callers must check for null before reading its
        /// `Features` or `Guid`.
        /// </summary>
        private async Task<ServiceListRecord> SetCloudServiceAsync(ServiceRequest serviceRequest)
        {
            try
            {
                var response =
                    await _restClient.SendRequestWithRestResponseAsync<ServiceRequest, ServiceListRecord>("agent/services",
                        HttpMethod.Post, serviceRequest);

                if (response?.Content != null && response.ErrorCode == 0)
                    return response.Content;

                Logger.ErrorWithSource("Service registration failed: {name}", nameof(SelridorRestService),
                    nameof(SetCloudServiceAsync), serviceRequest.Name);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(SetCloudServiceAsync));
            }

            return null;
        }

        /// <summary>
        /// Same contract as `SetCloudServiceAsync`, but PUTs to the existing service addressed by
        /// `guid`. The id is appended to the path as given, without encoding.
        /// </summary>
        private async Task<ServiceListRecord> UpdateCloudServiceAsync(ServiceRequest serviceRequest, string guid)
        {
            try
            {
                string url = "agent/services/" + guid;
                var response =
                    await _restClient
                        .SendRequestWithRestResponseAsync<ServiceRequest, ServiceListRecord>(url, HttpMethod.Put,
                            serviceRequest);

                if (response?.Content != null && response.ErrorCode == 0)
                    return response.Content;

                Logger.ErrorWithSource("Service registration failed: {name}", nameof(SelridorRestService),
                    nameof(UpdateCloudServiceAsync), serviceRequest.Name);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(SelridorRestService), nameof(UpdateCloudServiceAsync));
            }

            return null;
        }

        /// <summary>
        /// Synchronises each locally registered feature with the remote service: a name found
        /// remotely is sent as an update addressed by the remote feature's Guid, and a missing name
        /// is created and linked to the remote service by name and Guid.
        /// </summary>
        private async Task UpsertServiceFeatureAsync(ServiceProviderRegistration provider, ServiceListRecord remoteService)
        {
            // An `ILookup` returns an empty sequence for an absent key rather than throwing, so
            // `FirstOrDefault` below yields null for features the server does not know yet. If the
            // remote list holds duplicate names, only the first match is updated.
            ILookup<FeatureName, Core.DTO.NameAndGuidListRecord> remoteFeatureLookup =
                remoteService.Features.ToLookup(f => new FeatureName(f.Name));
            foreach (var registration in provider.Features)
            {
                var remoteFeature = remoteFeatureLookup[registration.Metadata.Name].FirstOrDefault();
                // Features are processed one at a time with an await in each step, so requests go
                // out in the order of `provider.Features`.
                if (remoteFeature == null)
                {
                    var featureToCreate = new ServiceFeatureRequest
                    {
                        Name = registration.Metadata.Name.ToString(),
                        Service = new Core.DTO.NameAndGuidListRecord {Name = remoteService.Name, Guid = remoteService.Guid},
                        RequestParameterKeys = registration.Metadata.RequestParameterKeys.ToList(),
                        RequiresRequestParameters = registration.Metadata.AreParametersRequired
                    };
                    await SetCloudFeatureAsync(featureToCreate);
                }
                else
                {
                    var featureToUpdate = new ServiceFeatureUpdateRequest
                    {
                        Name = registration.Metadata.Name.ToString(),
                        RequestParameterKeys = registration.Metadata.RequestParameterKeys.ToList(),
                        RequiresRequestParameters = registration.Metadata.AreParametersRequired
                    };
                    await UpdateServiceFeatureAsync(featureToUpdate, remoteFeature.Guid);
                }
            }
        }

        /// <summary>
        /// Blocking variant of the version query; the server wraps the version string in a
        /// `ValueDTO`, and `.Value` unwraps it.
        /// </summary>
        public string GetServerVersion()
        {
            var url = "agent/version";

            return _restClient.SendRequest<ValueDTO<string>, string>(url, HttpMethod.Get, null, null, true).Value;
        }

        public async Task<string> GetServerVersionAsync(CancellationToken? cancellationToken = null)
        {
            var url = "agent/version";
            // Unlike the other async calls in this class, this one uses `SendRequestAsync` and
            // reads no error code, so the result is whatever the `ValueDTO` carries.
            var response = await _restClient.SendRequestAsync<string, ValueDTO<string>>(url, HttpMethod.Get, cancellationToken: cancellationToken);
            return response.Value;
        }


        /// <summary>
        /// Validates the request before any network call, then POSTs it. A cancelled-task code
        /// becomes `SelridorTaskCanceledException`, any other non-Ok code becomes
        /// `ServerException`, and code 0 is used when there is no response at all.
        /// </summary>
        public ProtectedObjectDetails CreateProtectedObject(ProtectedObjectRequest body)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));
            if (body.Parent == null)
                throw new ArgumentNullException(nameof(body.Parent));
            if (body.Parent.Guid == null)
                throw new ArgumentNullException(nameof(body.Parent.Guid));
            if (body.Name == null)
                throw new ArgumentNullException(nameof(body.Name));
            // Name length must be 1 to 400 inclusive. The check runs on the raw name, so the
            // encoded name sent can be longer: "a/b" (3 characters) is sent as "a%2Fb" (5
            // characters).
            if (body.Name.Length == 0 || body.Name.Length > 400)
                throw new ArgumentOutOfRangeException(
                    $"Field '{nameof(body.Name)}' size must be between 1 and {400}");
            // Slashes are percent-encoded in place, which changes the caller's `body` object as
            // well as what is sent.
            if (body.Name.Contains("/"))
                body.Name = body.Name.Replace("/", "%2F");

            // Only the four container-like file types pass; any other type is rejected before the
            // request is made.
            if (body.Type != FileType.DIRECTORY && body.Type != FileType.SHAREPOINT_LIB_DIRECTORY
                                                && body.Type != FileType.SHAREPOINT_LIST && body.Type != FileType.SHAREPOINT_PAGE_DIRECTORY)
                throw new ArgumentException("Only directories allowed for now.", nameof(body.Type));

            var url = Constants.ProtectedObjects.BaseEndpoint;
            // The sync client call here takes the response type first and the request type second,
            // the reverse of the async calls in this class.
            var response = _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, ProtectedObjectRequest>(url,
                HttpMethod.Post, body, null, false);

            if (response?.ErrorCode != (int) SelridorErrorCodes.Ok)
            {
                if (response?.ErrorCode == (int)SelridorErrorCodes.AgentTaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }

                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
            }

            return response.Content;
        }

        /// <summary>
        /// Streams every matching protected object by calling `SearchProtectedObjectAsync` page by
        /// page, starting at page 1. Because that search returns null on failure, a failed page
        /// ends the stream silently rather than throwing, except for the cancelled-task code.
        /// </summary>
        public async IAsyncEnumerable<ProtectedObjectDetails> GetAllProtectedObjectsAsync(
            ProtectedObjectUserSearchRequest request, uint chunkSize, [EnumeratorCancellation]CancellationToken cancellationToken = default)
        {
            uint page = 1;
            bool hasNextPage;
            do
            {
                var protectedObjects = await SearchProtectedObjectAsync(request, chunkSize, page, null, cancellationToken);
                if (protectedObjects == null)
                {
                    yield break;
                }
                foreach (var protectedObject in protectedObjects)
                {
                    yield return protectedObject;
                }
                page += 1;
                // A full page implies more may follow. With `chunkSize` 30 and 65 matches, pages 1
                // and 2 return 30 each and page 3 returns 5, which stops the loop. With exactly 60
                // matches, page 3 is requested and ends the loop by coming back short or null.
                hasNextPage = protectedObjects.Count == chunkSize;
            } while (hasNextPage);
        }

        /// <summary>
        /// Fetches one object by id, optionally as it was at `pointInTime`, which is sent as a
        /// query parameter. Error codes map to exceptions the same way as in
        /// `CreateProtectedObject`.
        /// </summary>
        public async Task<ProtectedObjectDetails> GetProtectedObjectAsync(string guid, long? pointInTime = null)
        {

            var urlBuilder = new UrlBuilder($"{Constants.ProtectedObjects.BaseEndpoint}/{guid}");
            if (pointInTime!= null)
            {
                urlBuilder.AddParam(QueryStringKey.pointInTime, pointInTime.Value.ToString());
            }

            var response =
                await _restClient.SendRequestWithRestResponseAsync<object, ProtectedObjectDetails>(urlBuilder.Build(), HttpMethod.Get);
            if (response?.ErrorCode != (int) SelridorErrorCodes.Ok)
            {
                if (response.ErrorCode == (int) SelridorErrorCodes.AgentTaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }

                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
            }

            return response.Content;
        }

        /// <summary>
        /// Streams the children of `guid` one page of `size` items at a time. Unlike
        /// `GetAllProtectedObjectsAsync`, the page counter starts at 0 and is incremented before
        /// each fetch, so the first request is also page 1.
        /// </summary>
        public async IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectChildrenAsync(string guid,
            long? point_In_Time = null, uint size = 100)
        {
            var page = 0;
            var hasNextPage = false;
            do
            {
                page++;
                var children = await GetProtectedObjectsChildrenAsync(guid, point_In_Time, size, page);
                if (children == null)
                {
                    yield break;
                }

                foreach (var protectedObject in children)
                {
                    yield return protectedObject;
                }

                // Stops after the first short or empty page; a null page ends the stream at once.
                hasNextPage = children.Count == size;
            } while (hasNextPage);
        }

        /// <summary>
        /// Same paging loop as `GetProtectedObjectChildrenAsync`, always reading the current state
        /// with no point in time, and yielding the children as the versioned type.
        /// </summary>
        public async IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetProtectedObjectsChildrenWithVersionAsync(
            string containerGuid, uint size = 100)
        {
            var page = 0; 
            var hasNextPage = false;

            do
            {
                page++;
                var children = await GetProtectedObjectsChildrenAsync(containerGuid, null, size, page);

                if (children == null)
                {
                    yield break;
                }

                foreach (var protectedObject in children)
                {
                    yield return protectedObject;
                }

                hasNextPage = children.Count == size;
            } while (hasNextPage);
        }


        /// <summary>
        /// Validates the filter, then POSTs it to the search endpoint with paging and optional sort
        /// in the query string. Only the cancelled-task code throws; any other failure or a missing
        /// body returns null, which the paging enumerators treat as the end of the data.
        /// </summary>
        public async Task<List<ProtectedObjectDetails>> SearchProtectedObjectAsync(ProtectedObjectUserSearchRequest body,
            uint size = 30, uint page = 1, string sortBy = null, CancellationToken? cancellationToken = null)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));


            // A null name is accepted and sent as is; a non-null name must be 1 to 400 characters.
            // `Count()` on a string counts characters, the same as `Length`.
            if (body.Name != null && (body.Name.Length == 0 || body.Name.Count() > 400))
            {
                throw new ArgumentException($"Field '{nameof(body.Name)}' size must be between 1 and {400}");
            }

            var urlBuilder = new UrlBuilder($"{Constants.ProtectedObjects.BaseEndpoint}/{Constants.ProtectedObjects.Search}");

            urlBuilder.AddParam(QueryStringKey.size, size.ToString());
            urlBuilder.AddParam(QueryStringKey.page, page.ToString());
            if (sortBy != null)
                urlBuilder.AddParam(QueryStringKey.sortBy, sortBy);

            var response = await _restClient
                .SendRequestWithRestResponseAsync<ProtectedObjectUserSearchRequest, List<ProtectedObjectDetails>>(
                    urlBuilder.Build(),
                    HttpMethod.Post, body, null, false, cancellationToken);

            if (response?.ErrorCode == (int)SelridorErrorCodes.AgentTaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            if (response?.Content == null || response.ErrorCode != (int) SelridorErrorCodes.Ok)
            {
                return null;
            }

            return response.Content;
        }

        /// <summary>
        /// Sends a partial update as an HTTP PATCH, built by hand with `new HttpMethod("PATCH")`.
        /// It returns the updated object, or null when the body is missing or the code is not Ok,
        /// unless the code is the cancelled-task code, which throws.
        /// </summary>
        public ProtectedObjectDetails UpdateProtectedObject(string guid, ProtectedObjectsPatchRequest body, CancellationToken? cancellationToken = null)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentNullException(nameof(guid));
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            var url = Constants.ProtectedObjects.BaseEndpoint + "/" + guid;
            // The response type comes first in this sync call, matching `CreateProtectedObject`.
            var response =
                _restClient.SendRequestWithRestResponse<ProtectedObjectDetails, ProtectedObjectsPatchRequest>(url,
                    new HttpMethod("PATCH"), body, cancellationToken: cancellationToken);

            if (response?.Content == null || response.ErrorCode != (int) SelridorErrorCodes.Ok)
            {
                if (response.ErrorCode == (int)SelridorErrorCodes.AgentTaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }
                return null;
            }

            return response.Content;
        }

        /// <summary>
        /// Async twin of `UpdateProtectedObject` with the same null and cancelled-task handling;
        /// here the request type comes first in the generic arguments.
        /// </summary>
        public async Task<ProtectedObjectDetails> UpdateProtectedObjectAsync(string guid,
            ProtectedObjectsPatchRequest body, CancellationToken? cancellationToken = null)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentNullException(nameof(guid));
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            var url = Constants.ProtectedObjects.BaseEndpoint + "/" + guid;
            var response =
                await _restClient.SendRequestWithRestResponseAsync<ProtectedObjectsPatchRequest, ProtectedObjectDetails>(
                    url, new HttpMethod("PATCH"), body, cancellationToken: cancellationToken);

            if (response?.Content == null || response.ErrorCode != (int) SelridorErrorCodes.Ok)
            {
                if (response.ErrorCode == (int)SelridorErrorCodes.AgentTaskCancelled)
                {
                    throw new SelridorTaskCanceledException();
                }
                return null;
            }

            return response.Content;
        }

        /// <summary>
        /// Re-parents an object with a body-less POST to {base}/{guid}/{Move}/{parentGuid}. It
        /// returns the client's success flag and throws only for the cancelled-task code.
        /// </summary>
        public async Task<bool> MoveProtectedObjectToParentObject(string guid, string parentGuid)
        {
            var url = Constants.ProtectedObjects.BaseEndpoint + "/" + guid   + "/" +
                      Constants.ProtectedObjects.Move   + "/" + parentGuid;

            var response =
                await _restClient.PostWithErrorResponseAsync(url, false);

            if (response?.ErrorCode == (int) SelridorErrorCodes.AgentTaskCancelled)
            {
                throw new SelridorTaskCanceledException();
            }

            return response.IsSuccess;
        }

        /// <summary>
        /// Deletes a task's optional properties at the URL also used by `GetOptionalProperties` and
        /// `SendOptionalPropertiesAsync`. It returns true only for an Ok code with a non-null body;
        /// exceptions are logged and reported as false.
        /// </summary>
        public bool DeleteOptionalProperties(string taskGuid)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException("Field 'taskGuid' cannot be null, empty or consists only of white-space characters");

            var result = false;
            try
            {
                var url = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Settings}/{Constants.AgentTasks.OptionalProperties}";

                var response =
                    _restClient.SendRequestWithRestResponse<RestResponseObject<ErrorResponse>, object>(url,
                        HttpMethod.Delete);

                if (response?.Content != null && response.ErrorCode == (int) SelridorErrorCodes.Ok)
                {
                    result = true;
                }
            }
            catch(Exception ex)
            {
                result = false;
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(DeleteOptionalProperties));
            }

            return result;
        }

        /// <summary>
        /// Polls for the next task for the agent identified by the id in the agent-guid header. It
        /// returns null both when no task is available and on any error or exception, so callers
        /// cannot tell these apart.
        /// </summary>
        public TaskDetailsForAgent GetNextTask(string agentGuid)
        {
            TaskDetailsForAgent taskDetails = null;
            try
            {
                var headers = new Dictionary<string, string>() {
                    {HttpHeaderKey.JALVEBEX_AGENT_GUID, agentGuid} };

                var url = $"{Constants.AgentTasks.BaseEndpoint}/{Constants.AgentTasks.Next}";
                var response =
                    _restClient.SendRequestWithRestResponse<TaskDetailsForAgent, object>(url,
                        HttpMethod.Get, headers: headers);

                if (response?.Content != null && response.ErrorCode == (int) SelridorErrorCodes.Ok)
                {
                    taskDetails = response.Content;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(GetNextTask));
            }

            return taskDetails;
        }
        
        /// <summary>
        /// Async poll that also reports why no task came back. It returns the task with `Ok`, null
        /// with `IncompatibleAgentVersion`, and null with `Other` in every remaining case,
        /// including exceptions and an `Ok` code with an empty body.
        /// </summary>
        public async Task<(TaskDetailsForAgent, SelridorErrorCodes)> GetNextTaskAsync(string agentGuid = null)
        {
            try
            {
                var headers = new Dictionary<string, string>()
                {
                    {HttpHeaderKey.JALVEBEX_AGENT_GUID, agentGuid}
                };

                var url = $"{Constants.AgentTasks.BaseEndpoint}/{Constants.AgentTasks.Next}";
                var response = await
                    _restClient.SendRequestWithRestResponseAsync<object, TaskDetailsForAgent>(url,
                        HttpMethod.Get, headers: headers);
                // Codes that are not defined in SelridorErrorCodes collapse to Other, so the caller
                // only sees known states.
                var status = GetSelridorErrorCode(response.ErrorCode);
                if (response?.Content != null &&
                    status == SelridorErrorCodes.Ok)
                {
                    return (response.Content, status);
                }

                // Incompatible agent version is the only failure passed through by name, so
                // callers can react to it differently from a transient failure.
                if (status == SelridorErrorCodes.IncompatibleAgentVersion)
                {
                    return (null, status);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(GetNextTaskAsync));
            }
            return (null, SelridorErrorCodes.Other);
        }

        /// <summary>
        /// Reads a task's optional properties as a string map. It returns null for a non-Ok code or
        /// a missing body, and has no try/catch, so client exceptions reach the caller.
        /// </summary>
        public Dictionary<string, string> GetOptionalProperties(string taskGuid)
        {
            if (string.IsNullOrWhiteSpace(taskGuid)) 
                throw new ArgumentException(nameof(taskGuid));

            var url = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Settings}/{Constants.AgentTasks.OptionalProperties}";
            Dictionary<string, string> optionalProperties = null;

            var response =
                _restClient.SendRequestWithRestResponse<Dictionary<string, string>, object>(url, HttpMethod.Get);

            if (response?.Content != null && response.ErrorCode == (int) SelridorErrorCodes.Ok)
            {
                optionalProperties = response.Content;
            }

            return optionalProperties;
        }

        /// <summary>
        /// Reads a task's state with the same contract as `GetOptionalProperties`: null for a
        /// non-Ok code or a missing body, and exceptions propagate.
        /// </summary>
        public TaskStateResponse GetTaskState(string taskGuid)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException(nameof(taskGuid));

            var url = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.State}";
            TaskStateResponse taskStateResponse = null;

            var response =
                _restClient.SendRequestWithRestResponse<TaskStateResponse, object>(url, HttpMethod.Get);

            if (response?.Content != null && response.ErrorCode == (int) SelridorErrorCodes.Ok)
            {
                taskStateResponse = response.Content;
            }

            return taskStateResponse;
        }

        /// <summary>
        /// Posts a batch of agent log entries and returns whether the server answered Ok.
        /// Exceptions are logged through plain `Logger.Error` rather than `ErrorWithSource` and
        /// yield false.
        /// </summary>
        public bool SendAgentLogs(string taskGuid, IEnumerable<TaskAgentLog> logs)
        {
            if (string.IsNullOrWhiteSpace(taskGuid)) 
                throw new ArgumentNullException(nameof(taskGuid));

            try
            {
                var url = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Logs}";
                var response = _restClient.SendRequestWithRestResponse<ErrorResponse, IEnumerable<TaskAgentLog>>(
                    url, HttpMethod.Post, logs);

                return response.ErrorCode == (int) SelridorErrorCodes.Ok;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(SendAgentLogs));
            }

            return false;
        }

        /// <summary>
        /// Writes a task's optional properties with the HTTP method the caller chooses, so the same
        /// call can create or replace them. Only an Ok code gives true, and exceptions are logged
        /// and give false.
        /// </summary>
        public async Task<bool> SendOptionalPropertiesAsync(string taskGuid, Dictionary<string, string> optionalProperties, HttpMethod method)
        {
            if (string.IsNullOrWhiteSpace(taskGuid)) 
                throw new ArgumentNullException(nameof(taskGuid));

            var result = false;
            try
            {
                var url = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Settings}/{Constants.AgentTasks.OptionalProperties}";
                var response =
                    await _restClient.SendRequestWithRestResponseAsync<object, ErrorResponse>(url, method,
                        optionalProperties);

                if (response.ErrorCode == (int) SelridorErrorCodes.Ok)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(SendOptionalPropertiesAsync));
            }

            return result;
        }

        /// <summary>
        /// Reports task progress as a `ValueDTO&lt;long&gt;` with PUT and hands the raw response
        /// back, so callers must inspect `ErrorCode` themselves. The result is null if the request
        /// threw.
        /// </summary>
        public RestResponseObject<ErrorResponse> SendTaskProgress(string taskGuid, long progress)
        {
            if (string.IsNullOrWhiteSpace(taskGuid))
                throw new ArgumentException("Field 'taskGuid' cannot be null, empty or consists only of white-space characters");
            // Valid progress is 0 to 99 inclusive: 99 is sent, while 100 or -1 throw before any
            // request is made.
            if (progress < 0 || progress >= 100)
                throw new ArgumentOutOfRangeException(nameof(progress));

            RestResponseObject<ErrorResponse> response = null;
            try
            {
                var url = $"{Constants.AgentTasks.BaseEndpoint}/{taskGuid}/{Constants.AgentTasks.Progress}";

                var progressObject = new ValueDTO<long>
                {
                    Value = progress
                };

                response =
                    _restClient.SendRequestWithRestResponse<ErrorResponse, ValueDTO<long>>(url,
                        HttpMethod.Put, progressObject);
            }
            catch(Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(SelridorRestService), nameof(SendTaskProgress));
            }

            return response;
        }

        /// <summary>
        /// Maps a raw server code onto the enum. `Enum.IsDefined` with an int checks for a declared
        /// value, so a code such as 9999 that is not declared becomes `Other` instead of an unnamed
        /// cast value.
        /// </summary>
        private SelridorErrorCodes GetSelridorErrorCode(int errorCode)
        {
            if (System.Enum.IsDefined(typeof(SelridorErrorCodes), errorCode))
            {
                return (SelridorErrorCodes) errorCode;
            }

            return SelridorErrorCodes.Other;
        }
    }
}
