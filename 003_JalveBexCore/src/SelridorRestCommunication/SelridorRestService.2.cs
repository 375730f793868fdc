/*
 * Sends the agent's requests to the REST server through _restClient and turns the server's error
 * codes into return values or exceptions. It covers batched file-metadata and save-confirmation
 * submission, version content and verification status, and add, delete and undelete of users,
 * groups and sites. It also covers the agent heartbeat and reset signals and storage provider
 * config lookup. SyncServiceProviderConfigurationAsync fetches the server's service list, retrying
 * until it gets one, then registers or upgrades each local service and its features and drops
 * local services older than the server's copy. It then updates the agent record only when it
 * differs from the _restClient.Details read before the loop. Many calls map error code -17005 to
 * SelridorTaskCanceledException.
 */
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Abstraction;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs.Models;

using JalveBex.Core.DTO;
using JalveBex.Core.Enum;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.HttpClients;
using JalveBex.Core.SelridorRestCommunication.Constants;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.SelridorRestCommunication.Extensions;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Services;

using JalveBex.Core.Tasks.Models;

namespace JalveBex.Core.SelridorRestCommunication
{
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        /// <summary>
        /// Sends the requests in at most two server calls and yields every result as it arrives.
        /// The first call carries the requests not returned by
        /// GetRequestsFilesWithDifferentAttachmentFilesPaths, and the second carries the ones that
        /// were. Either call is skipped when its group is empty.
        /// </summary>
        public async IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(IEnumerable<FileMetadataRequest> listFileMetadataRequest,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Materialized once because the input is read both by
            // GetRequestsFilesWithDifferentAttachmentFilesPaths and by Except.
            var listRequest = listFileMetadataRequest.ToList();
            var listRequestsFilesWithDifferentAttachmentFilesPaths = GetRequestsFilesWithDifferentAttachmentFilesPaths(listRequest);
            // Except uses FileMetadataRequest equality and yields distinct elements, so equal
            // requests in this group are sent only once.
            var withoutDifferentAttachmentFilesPaths = listRequest.Except(listRequestsFilesWithDifferentAttachmentFilesPaths).ToList();
            if (withoutDifferentAttachmentFilesPaths.Count > 0)
            {
                Logger.Verbose("Sending {count} files metadata.", withoutDifferentAttachmentFilesPaths.Count);
                var response = await SendMetadataFilesRequest(withoutDifferentAttachmentFilesPaths, cancellationToken);
                // A null response ends the whole iteration, so the second group is not sent
                // either.
                if (response == null)
                    yield break;
                foreach (var result in response)
                    yield return result;
                // Runs only after the caller has pulled every result of this batch; a caller that
                // stops enumerating early skips this log line.
                Logger.Verbose("Sent {count} files metadata.", response.Count);
            }

            if (listRequestsFilesWithDifferentAttachmentFilesPaths.Count > 0)
            {
                Logger.Verbose("Sending {count} files metadata with different attachment files paths.", listRequestsFilesWithDifferentAttachmentFilesPaths.Count);
                var response = await SendMetadataFilesRequest(listRequestsFilesWithDifferentAttachmentFilesPaths, cancellationToken);
                if (response == null)
                    yield break;
                foreach (var result in response)
                    yield return result;
                Logger.Verbose("Sent {count} files metadata with different attachment files paths.", response.Count);
            }
        }

        public Task SendConfirmationSavedFileToFileSystemAsync(ConfirmationSaveFileRequest confirmationSaveFileRequest, CancellationToken cancellationToken)
        {
            // Wraps the single request in a one-item list so it follows the batch path and raises
            // the same exceptions.
            var list = new List<ConfirmationSaveFileRequest> { confirmationSaveFileRequest };
            return SendConfirmationSavedFilesToFileSystemAsync(list, cancellationToken);
        }

        /// <summary>
        /// An empty input makes no request. Error codes -17002 and -17003 become ServerException,
        /// -17005 becomes SelridorTaskCanceledException, any other nonzero code is logged and rethrown
        /// as a generic exception.
        /// </summary>
        public async Task SendConfirmationSavedFilesToFileSystemAsync(IEnumerable<ConfirmationSaveFileRequest> listConfirmationSaveFileRequest,
            CancellationToken cancellationToken)
        {
            // Materialized so the emptiness check and the request body use the same snapshot of
            // the input.
            var list = listConfirmationSaveFileRequest.ToList();
            if (list.Count == 0)
                return;
            var url = SelridorRestCommunication.Constants.ProtectedObjects.BaseEndpoint + "/" +
                      SelridorRestCommunication.Constants.ProtectedObjects.SubmitTemp;

            var response = await _restClient.SendRequestAsync<IEnumerable<ConfirmationSaveFileRequest>,
                RestResponseObject<object>>(url, HttpMethod.Post, list, null, false, cancellationToken);
            // A null response gets its own exception and is never compared against the error codes
            // below.
            if (response == null)
                throw new Exception("Wrong response from server");
            if (response.ErrorCode != 0)
            {
                if (response.ErrorCode is -17002 or -17003)
                    throw new ServerException(response.ErrorCode, response.ErrorResponse);
                if (response.ErrorCode == -17005)
                    throw new SelridorTaskCanceledException();
                Logger.ErrorWithSource(
                    "Response was not a success or content is missing. Response: {@response}",
                    response);
                throw new Exception("Response was not a success or content is missing");
            }
        }

        /// <summary>
        /// Synchronous, unlike its neighbours. Builds BaseEndpoint/versionGuid/Content and sends
        /// the task and feature ids as headers. The stream from _restClient is returned as is.
        /// </summary>
        public Stream GetProtectedObjectVersionContent(string versionGuid, string taskGuid, string featureId)
        {
            var url = ProtectedObjectVersions.BaseEndpoint + "/" + versionGuid + "/" +
                SelridorRestCommunication.Constants.ProtectedObjectVersions.Content;
            var headers = new Dictionary<string, string>
            {
                {HttpHeaderKey.JALVEBEX_TASK_GUID, taskGuid},
                {HttpHeaderKey.JALVEBEX_SERVICE_FEATURE_GUID, featureId},
            };
            return _restClient.GetStream(url, headers);
        }

        public async Task SetVerificationStatusAsync(string protectedObjectVersionGuid, VerificationStatus verificationStatus)
        {
            // The path is ProtectedObjects.BaseEndpoint/Versions/guid/DataVerificationStatus, not
            // the ProtectedObjectVersions base used for content.
            var url = ProtectedObjects.BaseEndpoint + "/" + ProtectedObjects.Versions + "/" + protectedObjectVersionGuid + "/" + SelridorRestCommunication.Constants.ProtectedObjectVersions.DataVerificationStatus;
            var requestData = new VerificationStatusRequest { VerificationStatus = verificationStatus };
            var response = await _restClient.SendRequestWithRestResponseAsync<VerificationStatusRequest, object>(url, HttpMethod.Put, requestData);
            if (response == null || !response.IsSuccess)
            {
                if (response?.ErrorCode == -17005)
                    throw new SelridorTaskCanceledException();
                // A null response gives a ServerException with code 0 and a null error response.
                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
            }
        }

        /// <summary>
        /// Returns true on error code 0. DELETE with -16005 and UNASSIGN with -16003 also count as
        /// success. Any other code, a null response or an exception gives false; for example,
        /// UNASSIGN answered with -16005 returns false. Exceptions are logged and not rethrown.
        /// </summary>
        public bool ServiceUserSynchronization(string userGuid, ServiceConfigSynchronizationRequest request)
        {
            try
            {
                var endpoint = $"agent/tallatixuser/{userGuid}/service-synchronization";
                var response = _restClient.PostWithErrorResponse(endpoint, request);
                if (response == null)
                    return false;
                if (response.ErrorCode == 0)
                    return true;
                if (response.ErrorCode == -16005 && request.Operation == ServiceSynchronizationOperation.DELETE) //Already deleted
                    return true;
                if (response.ErrorCode == -16003 && request.Operation == ServiceSynchronizationOperation.UNASSIGN) // Already unassigned
                    return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception");
            }
            return false;
        }

        /// <summary>
        /// Returns the local services that remain usable, plus the agent name the server reports
        /// after an update, or the configured name when no update runs.
        /// </summary>
        public async Task<(ImmutableArray<ServiceProviderRegistration> services, string agentName)> SyncServiceProviderConfigurationAsync(ImmutableArray<ServiceProviderRegistration> services, SelridorSettings selridorSettings, CancellationToken cancellationToken = new())
        {
            // Waits until the server answers successfully. If the fetch throws, the list is empty,
            // so every local service is treated as missing and registered again.
            var services2 = await GetCloudServiceFromServerAsync(cancellationToken);

            // A lookup tolerates duplicate names on the server; FirstOrDefault below takes the
            // first record with a matching name.
            var remoteServiceLookup = services2.ToLookup(svc => new ServiceName(svc.Name));
            // Read before any server change so the comparison at the end sees the agent state as
            // it was before syncing.
            var originalAgentDetails = _restClient.Details;
            var toRemove = new HashSet<ServiceProviderRegistration>();
            // Maps each local service name to the remote guid and name. Services that failed to
            // register never get an entry, so the Join below leaves them out of the agent's
            // service list.
            var serviceToNameAndGuid = new Dictionary<ServiceName, NameAndGuidListRecord>();
            foreach (var service in services)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Logger.Verbose("{Service} Syncing the service definition with the server", service.Registration.Metadata.Name);

                var metadata = service.Registration.Metadata;

                var remoteService = remoteServiceLookup[metadata.Name].FirstOrDefault();
                // Service unknown to the server: create it, then register its features.
                if (remoteService == null)
                {
                    var serviceRequest = new ServiceRequest
                    {
                        Name = metadata.Name.ToString(),
                        Version = service.Version.ToString(),
                        SettingKeys = metadata.SettingsTemplate.ToList(),
                    };

                    var putResult = await SetCloudServiceAsync(serviceRequest);
                    if (putResult == null)
                    {
                        Logger.Warning("{Service} Service could not be set on the server", service.Registration.Metadata.Name);
                        // The service stays in the returned array but has no mapping, so it is not
                        // reported in the agent update.
                        continue;
                    }

                    // Rebuilt as a ServiceListRecord so UpsertServiceFeatureAsync receives the
                    // same shape as for an existing service.
                    remoteService = new ServiceListRecord
                    {
                        Features = putResult.Features,
                        Version = putResult.Version,
                        Guid = putResult.Guid,
                        Name = putResult.Name,
                    };
                    await UpsertServiceFeatureAsync(service, remoteService);
                    // Dictionary.Add throws ArgumentException if two local services share a name.
                    serviceToNameAndGuid.Add(service.Registration.Metadata.Name, new NameAndGuidListRecord { Guid = remoteService.Guid, Name = remoteService.Name });
                    continue;
                }
                else
                {
                    // System.Version throws on a null or malformed remote version string, and that
                    // exception leaves this method.
                    var remoteVersion = new System.Version(remoteService.Version);
                    var localVersion = service.Version;
                    serviceToNameAndGuid.Add(service.Registration.Metadata.Name, new NameAndGuidListRecord { Guid = remoteService.Guid, Name = remoteService.Name });
                    // For example, local 1.2.0 against remote 1.1.5 updates the server, and local
                    // 1.0 against remote 1.1 drops the service locally. Equal versions change
                    // nothing, including features.
                    if (localVersion > remoteVersion)
                    {
                        var serviceRequest = new ServiceRequest
                        {
                            Name = metadata.Name.ToString(),
                            Version = service.Version.ToString(),
                            SettingKeys = metadata.SettingsTemplate.ToList(),
                        };

                        var remoteDetails = await UpdateCloudServiceAsync(serviceRequest, remoteService.Guid);
                        if (remoteDetails != null)
                        {
                            await UpsertServiceFeatureAsync(service, remoteDetails);
                            // Runs after the upsert, so remote features with no local counterpart
                            // are deleted only once the current ones are registered.
                            await RemoveRemoteServiceFeaturesAsync(service, remoteDetails);
                        }
                        else
                        {
                            Logger.Warning("{Service} Service could not be updated on the server", service.Registration.Metadata.Name);
                        }
                    }
                    else if (localVersion < remoteVersion)
                    {
                        // The service keeps its mapping entry, but it is filtered out of
                        // existingServices, so the Join drops it too.
                        toRemove.Add(service);
                        Logger.Warning("Service {name} is deprecated and requires an update.", service.Registration.Metadata.Name);
                    }
                }
            }

            // Keeps the original order of the input array.
            var existingServices = services.Where(svc => !toRemove.Contains(svc)).ToImmutableArray();

            var update = ConfigurationService.CreateNewAgentRequest();
            update.Name = selridorSettings.AgentName;
            // Join follows existingServices order and keeps only services with a mapping entry.
            // Example: local A, B and C, with B failed and C deprecated, gives only A's remote
            // record.
            update.Services = existingServices.Select(s => s.Registration.Metadata).Join(serviceToNameAndGuid, o => o.Name, i => i.Key, (metadata, nameAndGuidValuePair) => nameAndGuidValuePair.Value).ToList();
            var agentName = selridorSettings.AgentName;
            // Compares against the snapshot taken before the loop, so changes made while syncing
            // services don't affect this check.
            if (ShouldUpdateAgentDetails(update, originalAgentDetails))
            {
                // Either the server's returned name or, if the update fails, the requested name.
                agentName = await UpdateAgentAsync(update, selridorSettings.AgentGuid);
            }

            return (existingServices, agentName);
        }
        /// <summary>
        /// Error code -17005 throws SelridorTaskCanceledException; any other failure, including a null
        /// response, returns false.
        /// </summary>
        public async Task<bool> DeleteSelridorUserAsync(string selridorUserGuid)
        {
            var url = $"agent/protected-entity/tallatixuser/{selridorUserGuid}";
            var response = await _restClient.DeleteWithErrorResponseAsync(url, false);
            if (response?.ErrorCode == -17005)
                throw new Infrastructure.Exceptions.SelridorTaskCanceledException();
            // Only error code 0 on a non-null response counts as success.
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Same handling as DeleteSelridorUserAsync: -17005 throws, and a null response or any
        /// other nonzero code returns false.
        /// </summary>
        public async Task<bool> AddSelridorUserToServiceAsync(string selridorUserGuid, string serviceConfigGuid)
        {
            var url =
                $"agent/protected-entity/tallatixuser/{selridorUserGuid}/{serviceConfigGuid}";

            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            if (response?.ErrorCode == -17005)
                throw new Infrastructure.Exceptions.SelridorTaskCanceledException();
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Same -17005 and false handling as the other user calls; only the undelete path differs.
        /// </summary>
        public async Task<bool> UndeleteSelridorUserToServiceAsync(string selridorUserGuid)
        {
            var url = $"agent/protected-entity/tallatixuser/{selridorUserGuid}/undelete";
            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            if (response?.ErrorCode == -17005)
                throw new Infrastructure.Exceptions.SelridorTaskCanceledException();
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Unlike the user and site calls, the group calls don't check -17005, so that code simply
        /// returns false.
        /// </summary>
        public async Task<bool> DeleteSelridorGroupAsync(string selridorGroupGuid)
        {
            var url =
                $"groups/{selridorGroupGuid}";
            var response = await _restClient.DeleteWithErrorResponseAsync(url, false);
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> AddSelridorGroupToServiceAsync(string selridorGroupGuid, string serviceConfigGuid)
        {
            var url =
                $"groups/{selridorGroupGuid}/{serviceConfigGuid}";

            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> UndeleteSelridorGroupToServiceAsync(string selridorGroupGuid)
        {
            var url = $"groups/{selridorGroupGuid}/undelete";
            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Site calls mirror the user calls: -17005 throws SelridorTaskCanceledException, and any
        /// other failure returns false.
        /// </summary>
        public async Task<bool> DeleteSelridorSiteAsync(string selridorSiteGuid)
        {
            var url =
                $"agent/protected-entity/site/{selridorSiteGuid}";
            var response = await _restClient.DeleteWithErrorResponseAsync(url, false);
            if (response?.ErrorCode == -17005)
                throw new Infrastructure.Exceptions.SelridorTaskCanceledException();
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> AddSelridorSiteToServiceAsync(string selridorSiteGuid, string serviceConfigGuid)
        {
            var url =
                $"agent/protected-entity/site/{selridorSiteGuid}/{serviceConfigGuid}";

            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            if (response?.ErrorCode == -17005)
                throw new Infrastructure.Exceptions.SelridorTaskCanceledException();
            return response != null && response.ErrorCode == 0;
        }

        public async Task<bool> UndeleteSelridorSiteToServiceAsync(string selridorSiteGuid)
        {
            var url = $"agent/protected-entity/site/{selridorSiteGuid}/undelete";
            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            if (response?.ErrorCode == -17005)
                throw new Infrastructure.Exceptions.SelridorTaskCanceledException();
            return response != null && response.ErrorCode == 0;
        }

        /// <summary>
        /// Posts to the agent's reset path. A null response or any nonzero code throws
        /// ServerException, with code 0 when the response is null.
        /// </summary>
        public async Task SignalAgentStartingAsync(string agentGuid)
        {
            var url = $"agent/agents/{agentGuid}/reset";
            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            if (response == null || response.ErrorCode != 0)
                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
        }

        /// <summary>
        /// Same failure handling as SignalAgentStartingAsync, posted to the heartbeat path.
        /// </summary>
        public async Task SendHeartbeatAsync(string agentGuid)
        {
            var url = $"agent/agents/{agentGuid}/heartbeat";
            var response = await _restClient.PostWithErrorResponseAsync(url, false);
            if (response == null || response.ErrorCode != 0)
                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
        }

        public async Task<StorageProviderConfigBase> GetStorageProviderConfigAsync(string configGuid, CancellationToken cancellationToken)
        {
            var url = $"agent/spconfig/{configGuid}";
            var response = await _restClient.SendRequestWithRestResponseAsync<object, StorageProviderConfigBase>(url, HttpMethod.Get, null, null, false, cancellationToken);
            // The null-conditional comparison is also true for a null response, so a null response
            // throws here with code 0 before Content is read.
            if (response?.ErrorCode != 0)
                throw new ServerException(response?.ErrorCode ?? 0, response?.ErrorResponse);
            return response.Content;
        }


        /// <summary>
        /// The first request goes out at once and each retry waits 30 seconds. The loop ends only
        /// on non-null content with error code 0. The token reaches the request but not Task.Delay.
        /// Any exception, including one from the request, is logged and yields an empty list.
        /// </summary>
        private async Task<List<ServiceListRecord>> GetCloudServiceFromServerAsync(CancellationToken? cancellationToken = null)
        {
            try
            {
                const string url = "agent/services";

                RestResponseObject<List<ServiceListRecord>>? response = null;
                bool firstIteration = true;
                do
                {
                    if (!firstIteration)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30));
                    }

                    response = await _restClient.SendRequestWithRestResponseAsync<object, List<ServiceListRecord>>(url, HttpMethod.Get, null, null, true, cancellationToken);
                    firstIteration = false;
                } while (response?.Content == null || response.ErrorCode != 0);

                // The loop condition guarantees a non-null response with content here.
                return response.Content;
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception");
            }

            return new List<ServiceListRecord>();
        }

        /// <summary>
        /// Sends a PUT with the new agent data and returns the server's agent name. A null reply is
        /// logged as a warning and falls back to the requested name.
        /// </summary>
        private async Task<string> UpdateAgentAsync(AgentRequest updateAgentRequest, string agentGuid)
        {
            Logger.Information("Updating agent data");
            var urlBuilder = new UrlBuilder($"agent/agents/{agentGuid}");
            var agentDetails = await _restClient.SendRequestAsync<AgentRequest, AgentDetails>(urlBuilder.Build(), HttpMethod.Put, updateAgentRequest);
            if (agentDetails == null)
            {
                Logger.Warning("Agent data could not be updated on the server");
                return updateAgentRequest.Name;
            }
            
            return agentDetails.Name;   
        }

        /// <summary>
        /// Returns true if name, OS, path, version or the service set differ. A null argument
        /// throws when dereferenced, is caught and logged, and gives true, so the agent update is
        /// still attempted.
        /// </summary>
        private bool ShouldUpdateAgentDetails(AgentRequest? currentDetails, AgentDetails? agentDetails)
        {
            try
            {
                if (currentDetails.Name != agentDetails.Name)
                    return true;
                if (currentDetails.Os != agentDetails.Os)
                    return true;
                if (currentDetails.Path != agentDetails.Path)
                    return true;
                if (currentDetails.Version != agentDetails.Version)
                    return true;
                // Services are compared only by count and by names from the current side. Current
                // [A,B] against [A,C] gives true because B is missing. Current [A,A] against [A,B]
                // gives false, since the counts match and every current name is found.
                if (currentDetails.Services != null && agentDetails.Services != null)
                {
                    if (currentDetails.Services.Count != agentDetails.Services.Count)
                        return true;
                    if (currentDetails.Services.Any(service => agentDetails.Services.All(s => s.Name != service.Name)))
                        return true;
                }
                else if ((currentDetails.Services != null && agentDetails.Services == null) || (currentDetails.Services == null && agentDetails.Services != null))
                {
                    // Exactly one side null counts as a change; both null falls through to false.
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "Can't check agent update");
            }

            return true;
        }

        /// <summary>
        /// Sends a PUT for one feature. A null response, null content, a nonzero code or an
        /// exception is logged and never thrown to the caller.
        /// </summary>
        private async Task UpdateServiceFeatureAsync(ServiceFeatureUpdateRequest serviceFeatureUpdateRequest, string featureGuid)
        {
            try
            {
                var url = $"agent/service-features/{featureGuid}";
                var response = await _restClient.SendRequestWithRestResponseAsync<ServiceFeatureUpdateRequest, ServiceFeatureListRecord>(url, HttpMethod.Put, serviceFeatureUpdateRequest);
                if (response?.Content == null || response.ErrorCode != 0)
                {
                    Logger.ErrorWithSource("Feature registration failed: {name}", serviceFeatureUpdateRequest.Name);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception");
            }
        }

        /// <summary>
        /// Deletes every remote feature whose name matches no local feature by FeatureName. With
        /// remote X and Y and local X, only Y is deleted.
        /// </summary>
        private async Task RemoveRemoteServiceFeaturesAsync(ServiceProviderRegistration registration, ServiceListRecord? remoteService)
        {
            if (remoteService == null) return;
            foreach (var feature in remoteService.Features.Where(feature => registration.Features.All(f => f.Metadata.Name != new FeatureName(feature.Name))))
            {
                try
                {
                    var url = $"agent/service-features/{feature.Guid}";
                    // A failed delete is logged and the loop goes on to the next feature.
                    await _restClient.DeleteWithErrorResponseAsync(url, true);
                }
                catch (Exception ex)
                {
                    Logger.ErrorWithSource(ex, "has thrown an exception");
                }

                // Logged even when the delete above threw.
                Logger.Information("Remove deprecated feature: {feature}", feature.Name);
            }
        }
    }
}
