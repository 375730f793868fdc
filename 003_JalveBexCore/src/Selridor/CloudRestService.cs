/*
 * Connects the agent to the server over REST: it registers and syncs service and feature
 * definitions, reports heartbeats, task state and progress, and creates, reads, patches and
 * deletes protected and unprotected objects. Some calls go straight through one rest client, which
 * the constructor tags with task and feature guid headers; the others are passed to provider
 * objects built once per instance from the same guids. A server reply with a nonzero ErrorCode is
 * mostly turned into ServerException, while some methods log the error and return false, null or
 * placeholder results instead. Metadata sends run through HandleNoSpaceOnStagingAsync, which
 * retries while staging is full and keeps the _stageFull flag that WaitForStagingAsync polls.
 * Async server jobs are followed by polling their status every two seconds until they report
 * finished.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Request.Groups;
using JalveBex.Core.Selridor.DTO.Request.SharePoint;
using JalveBex.Core.Selridor.DTO.Request.Teams;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.Cloud;
using JalveBex.Core.Office365.Services.Api;
using JalveBex.Core.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Version = System.Version;
using HttpHeaderKey = JalveBex.Core.SelridorRestCommunication.HttpHeaderKey;
using TaskState = JalveBex.Core.Tasks.TaskState;
using FilterObjects = JalveBex.Core.Cloud.Models.FilterObjects;
using ProgressDetails = JalveBex.Core.SelridorRestCommunication.DTO.ProgressDetails;
using ProgressDTO = JalveBex.Core.SelridorRestCommunication.DTO.ProgressDTO;
using Serilog;
using FileMetadataResponseDTO = JalveBex.Core.Cloud.Models.FileMetadataResponseDTO;
using NameAndGuidListRecord = JalveBex.Core.DTO.NameAndGuidListRecord;
using ProtectedObjectType = JalveBex.Core.Cloud.Models.ProtectedObjectType;

namespace JalveBex.Core.Selridor;

public class CloudRestService : ICloudRestService
{
    /// <summary>
    /// Providers that carry the task and feature context; each is made once in the constructor and
    /// used for the life of this instance.
    /// </summary>
    private readonly ICloudEntityProvider _cloudEntityProvider;
    private readonly ICloudProtectedObjectProvider _cloudProtectedObjectProvider;
    private readonly ICloudAsyncJobProvider _cloudAsyncJobProvider;
    private readonly ICloudTaskProvider _cloudTaskProvider;
    private readonly ICloudUnprotectedObjectProvider _cloudUnprotectedObjectProvider;

    /// <summary>
    /// Staging-full retry budget used by HandleNoSpaceOnStagingAsync: up to 720 waits of one
    /// minute, so a call can block for about 12 hours (720 × 1 min = 720 min) before the server
    /// error is rethrown.
    /// </summary>
    private readonly TimeSpan _noSpaceOnStagingWaitTime = TimeSpan.FromMinutes(1);
    private readonly int _noSpaceOnStagingRetryCount = 720;
    private readonly IRestClient _restClient;
    /// <summary>
    /// Set when the server last answered with the staging-full error code, and cleared by the next
    /// successful wrapped call. WaitForStagingAsync loops on it, so it is shared by every call made
    /// on this instance.
    /// </summary>
    private bool _stageFull;

    public delegate ICloudRestService Factory(string taskId, string featureId);

    /// <summary>
    /// Builds the providers and the rest client for one task and feature. Either guid may be null
    /// or empty, in which case the matching header is not added.
    /// </summary>
    public CloudRestService(string? taskGuid,
        string? featureGuid,
        Serilog.ILogger logger,
        RestClient.Factory restClientFactory,
        CloudProtectedObjectProvider.Factory cloudProviderFactory,
        CloudEntityProvider.Factory cloudEntityFactory,
        CloudUnprotectedObjectProvider.Factory cloudUnprotectedFactory,
        CloudAsyncJobProvider.Factory cloudAsyncJobProviderFactory,
        CloudTaskProvider.Factory cloudTaskProviderFactory,
        string serverAddress,
        int serverRetries,
        TimeSpan retryTime,
        int chunkSize = 5242880)
    {
        // An empty address is rejected too, with ArgumentNullException rather than
        // ArgumentException.
        if (string.IsNullOrEmpty(serverAddress))
        {
            throw new ArgumentNullException(nameof(serverAddress));
        }

        ServerRetries = serverRetries;
        RetryTime = retryTime;
        Logger = logger;
        ChunkSize = chunkSize;
        // The entity provider factory takes the logger instead of the feature guid, so entity
        // calls get only the task guid from here.
        _cloudProtectedObjectProvider = cloudProviderFactory(taskGuid, featureGuid);
        _cloudEntityProvider = cloudEntityFactory(taskGuid, logger);
        _cloudUnprotectedObjectProvider = cloudUnprotectedFactory(taskGuid, featureGuid);
        _cloudTaskProvider = cloudTaskProviderFactory(taskGuid, featureGuid);
        _cloudAsyncJobProvider = cloudAsyncJobProviderFactory(taskGuid);

        // The rest client is created here and released in Dispose, so this instance owns it.
        _restClient = restClientFactory(serverAddress, Logger);
        // These headers are added once and go out with each later request sent through
        // _restClient.
        if (!string.IsNullOrEmpty(taskGuid))
        {
            _restClient.AdditionalHttpHeaders.Add(key: HttpHeaderKey.JALVEBEX_TASK_GUID, taskGuid);
        }

        if (!string.IsNullOrEmpty(featureGuid))
        {
            _restClient.AdditionalHttpHeaders.Add(key: HttpHeaderKey.JALVEBEX_SERVICE_FEATURE_GUID, featureGuid);
        }
    }

    private Serilog.ILogger Logger { get; }
    private int ServerRetries { get; }
    private TimeSpan RetryTime { get; }
    private int ChunkSize { get; }

    /// <summary>
    /// Releases the rest client created in the constructor.
    /// </summary>
    public void Dispose()
    {
        _restClient.Dispose();
    }

    /// <summary>
    /// Passes the batch to the entity provider and returns its success flag unchanged.
    /// </summary>
    public async Task<bool> TryAddUsersAsync(IEnumerable<UserRequest> request, CancellationToken cancellationToken)
    {
        return await _cloudEntityProvider.TryAddUsersAsync(request, cancellationToken);
    }

    /// <summary>
    /// Reads one user's details by guid directly through the rest client.
    /// </summary>
    public async Task<UserDetails> GetUserAsync(string guid, CancellationToken cancellationToken)
    {
        var url = $"protected-entity/tallatixuser/{guid}";
        var response =
            await _restClient.SendRequestWithRestResponseAsync<object, UserDetails>(url, HttpMethod.Get, null, cancellationToken);

        // A failed reply becomes ServerException carrying the server's code and error body; a
        // successful reply without content is treated as an error as well, so a returned value is
        // never null.
        return response == null || !response.IsSuccess
            ? throw new ServerException(response.ErrorCode, response.ErrorResponse ??
                                                            throw new InvalidOperationException("Missing error response"))
            : response.Content ?? throw new InvalidOperationException("Missing user response");
    }

    /// <summary>
    /// onlyTeamsGroup picks the team registration path; otherwise the same requests are registered
    /// as plain groups.
    /// </summary>
    public async Task<bool> TryAddGroupsAsync(IEnumerable<Office365GroupRequest> request, bool onlyTeamsGroup, CancellationToken cancellationToken = default)
    {
        return onlyTeamsGroup
            ? await _cloudEntityProvider.TryAddTeamAsync(request, cancellationToken)
            : await _cloudEntityProvider.TryAddGroupAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns true whenever it returns at all; a failure can only surface as an exception from the
    /// provider.
    /// </summary>
    public async Task<bool> DeleteProtectedObjectAsync(string guid, CancellationToken cancellationToken)
    {
        await _cloudProtectedObjectProvider.DeleteProtectedObjectsAsync(guid, cancellationToken);
        return true;
    }

    public async Task DeleteProtectedObjectByExternalIdAsync(string externalId, CancellationToken cancellationToken)
    {
        await _cloudProtectedObjectProvider.DeleteByExternalSourceIdAsync(externalId, cancellationToken);
    }

    public async Task<List<ProtectedObjectDetails>> GetProtectedObjectsByExternalIdAsync(string externalId,
        CancellationToken cancellationToken)
    {
        // A null result from the provider is turned into an empty list, so callers can enumerate
        // without a null check.
        return await _cloudProtectedObjectProvider.GetProtectedObjectsExternalSourceIdAsync(externalId, cancellationToken) ??
               [];
    }

    /// <summary>
    /// Starts a server-side delete of a protected object, polls the returned async job until it
    /// finishes and returns the job's success flag. A null job response gives false, and every
    /// exception, including cancellation and missing status fields, is logged and also gives false.
    /// </summary>
    public async Task<bool> DeleteContainerAsTaskAsync(string protectedObjectId, CancellationToken cancellationToken)
    {
        try
        {
            var asyncJobResponse = await _cloudProtectedObjectProvider.DeleteAsync(protectedObjectId, cancellationToken);
            if (asyncJobResponse == null)
            {
                return false;
            }

            // The first status query runs at least 250 ms after the delete is accepted; cancelling
            // here throws and ends as false through the catch.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);

            Logger.Information("Start async server task: {Guid}", asyncJobResponse.AsyncJobGuid);
            // elapsedTime only paces the progress log. It grows by 2 s per poll and restarts after
            // reaching 5 minutes, so a long job logs a waiting line about every 150 polls (150 × 2
            // s = 300 s).
            TimeSpan elapsedTime = new();
            TimeSpan waitingTime = TimeSpan.FromSeconds(2);
            Cloud.Models.Status? status;
            do
            {
                var asyncJobResult = await _cloudAsyncJobProvider
                    .GetAsyncJobAsync(asyncJobResponse.AsyncJobGuid, cancellationToken);

                // A missing job or a missing Finished value is an error, because the loop cannot
                // tell when to stop; both are caught below and yield false.
                status = asyncJobResult ??
                         throw new InvalidOperationException(
                             $"Server doesn't return information about async task with Id = '{asyncJobResponse.AsyncJobGuid}'");

                if (status.Finished == null)
                {
                    throw new InvalidOperationException(
                        $"Server doesn't return information about async task finished with Id = '{asyncJobResponse.AsyncJobGuid}'");
                }

                // A finished job leaves the loop before any further delay, so a job already done
                // costs one status call.
                if ((bool)status.Finished)
                {
                    break;
                }

                if (elapsedTime >= TimeSpan.FromMinutes(5))
                {
                    Logger.Information("Waiting for finish async server task: {Guid}", asyncJobResponse.AsyncJobGuid);
                    elapsedTime = new TimeSpan();
                }

                await Task.Delay(waitingTime, cancellationToken);
                elapsedTime += waitingTime;
            } while (!(bool)status.Finished);

            Logger.Information("Finish async server task: {Guid}", asyncJobResponse.AsyncJobGuid);
            // Success comes from the last polled status; a null Success throws and, through the
            // catch, also gives false.
            return status.Success ??
                   throw new InvalidOperationException(
                       $"Server doesn't return information about async task success with Id = '{asyncJobResponse.AsyncJobGuid}'");
        }
        catch (Exception ex)
        {
            Logger.ErrorWithSource(ex, "has thrown an exception", nameof(CloudRestService), nameof(DeleteContainerAsTaskAsync));
        }

        return false;
    }

    /// <summary>
    /// Sends one request through the batch path and takes its first result. FirstAsync throws
    /// InvalidOperationException if the batch yields nothing, which happens when the server returns
    /// an empty list.
    /// </summary>
    public ValueTask<FileMetadataResponse> SendMetadataFileAsync(FileMetadataRequest fileMetadataRequest,
        CancellationToken cancellationToken)
    {
        List<FileMetadataRequest> request = [fileMetadataRequest];
        return SendMetadataFilesAsync(request, cancellationToken).FirstAsync();
    }

    /// <summary>
    /// Sends file metadata as one batch, with staging-full retries, and yields one
    /// FileMetadataResponse per item. The server call finishes before anything is yielded, because
    /// C# does not allow yield return inside a try block that has a catch clause.
    /// </summary>
    public async IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(
        IEnumerable<FileMetadataRequest> listFileMetadataRequest,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Materialised once, so the retry lambda resends the same requests and the failure path
        // can echo each one.
        var requests = listFileMetadataRequest.ToList();

        List<FileMetadataResponseDTO>? listFileMetadataResponse = null;

        try
        {
            // Every exception, including the staging error after its last retry and cancellation
            // during a staging wait, is only logged here and falls through to the failure path.
            listFileMetadataResponse = await HandleNoSpaceOnStagingAsync(() =>
                _cloudProtectedObjectProvider.SendFileMetadataAsync(requests, cancellationToken), cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.ErrorWithSource(ex, "has thrown an exception", nameof(CloudRestService), nameof(SendMetadataFileAsync));
        }

        // On failure each request gets an invalid response that keeps its ExternalSourceId, in
        // request order, so callers can match results back to their inputs.
        if (listFileMetadataResponse == null)
        {
            Logger.ErrorWithSource(
                "Response was not a success or content is missing, by requests: {@requests}", nameof(CloudRestService),
                nameof(SendMetadataFilesAsync), requests);

            foreach (var request in requests)
            {
                yield return new FileMetadataResponse
                {
                    IsValid = false,
                    ExternalSourceId = request.ExternalSourceId,
                    ProtectedObjectGuid = string.Empty,
                    ProtectedObjectVersionGuid = string.Empty
                };
            }
        }
        else
        {
            // On success the results follow the server's list, not the request list, so their
            // count and order come from the server.
            foreach (var item in listFileMetadataResponse)
            {
                // A missing guid or id throws while the caller is enumerating, after earlier items
                // have already been yielded.
                ArgumentNullException.ThrowIfNull(item.PoGuid);
                ArgumentNullException.ThrowIfNull(item.PovGuid);
                ArgumentNullException.ThrowIfNull(item.ExternalSourceId);

                yield return new FileMetadataResponse
                {
                    IsValid = true,
                    ProtectedObjectGuid = item.PoGuid,
                    ProtectedObjectVersionGuid = item.PovGuid,
                    ExternalSourceId = item.ExternalSourceId
                };
            }
        }
    }

    /// <summary>
    /// Confirms one file and throws if the server reports it as not saved.
    /// </summary>
    public async Task SendConfirmationSavedFileToFileSystemAsync(
        ConfirmationSaveFileRequest confirmationSaveFileRequest, CancellationToken cancellationToken)
    {
        List<ConfirmationSaveFileRequest> request = [confirmationSaveFileRequest];
        var notSavedFilesGuid = await SendConfirmationSavedFilesToFileSystemAsync(request, cancellationToken);
        // Any returned entry counts as a failure for this single request.
        if (notSavedFilesGuid.Count > 0)
        {
            throw new InvalidOperationException(
                $"Can't confirm object with version guid '{confirmationSaveFileRequest.ProtectedObjectVersionGuid}'");
        }
    }

    /// <summary>
    /// Maps each confirmation to its version guid and success flag and sends them all in one
    /// staging-retried call; the returned list is passed back as it comes.
    /// </summary>
    public async Task<List<string>> SendConfirmationSavedFilesToFileSystemAsync(
        IEnumerable<ConfirmationSaveFileRequest> listConfirmationSaveFileRequest,
        CancellationToken cancellationToken)
    {
        // ToDictionary throws ArgumentException when two requests share a
        // ProtectedObjectVersionGuid and throws on a null guid, so each version can be confirmed
        // only once per call.
        var items = listConfirmationSaveFileRequest.ToDictionary(
            keySelector: x => x.ProtectedObjectVersionGuid,
            elementSelector: y => y.IsSuccess
        );
        return await HandleNoSpaceOnStagingAsync(() =>
            _cloudProtectedObjectProvider.SetProtectedObjectsToStoreAsync(items, cancellationToken), cancellationToken);
    }

    public async Task SetVerificationStatusAsync(string protectedObjectVersionGuid,
        Cloud.Models.VerificationStatus verificationStatus, CancellationToken cancellationToken)
    {
        await _cloudProtectedObjectProvider.PutProtectedObjectsDataVerificationStatusAsync(protectedObjectVersionGuid,
            verificationStatus,
            cancellationToken);
    }

    /// <summary>
    /// Reconciles local service registrations with the server's list and returns the registrations
    /// still usable, together with the agent config read before any change. A service missing on
    /// the server is created with its features; a newer local version updates the server and its
    /// features and deletes remote features no longer present locally; an older local version drops
    /// the registration from the result; equal versions change nothing on the server. The agent
    /// record is then rewritten only if its name, OS, path, version or service list differs.
    /// </summary>
    public async Task<(ImmutableArray<ServiceProviderRegistration> services, RemoteAgentConfig remoteAgentConfig)>
        SyncServiceProviderConfigurationAsync(
            ImmutableArray<ServiceProviderRegistration> services,
            Data.SelridorSettings selridorSettings,
            CancellationToken cancellationToken)
    {
        // Never returns null. If fetching fails, the exception is passed on to the caller.
        var serverServices = await GetCloudServiceFromServerAsync(cancellationToken);
        // ToLookup keeps duplicate server names, and FirstOrDefault below uses the first entry for
        // a name; a name the server lacks yields an empty group rather than an exception.
        var remoteServiceLookup =
            serverServices.ToLookup(keySelector: svc => new ServiceName(svc.Name));

        // Captured before any update, so both the change check and the returned config reflect the
        // server state at the start of the sync.
        var originalAgentDetails = _restClient.Details;
        HashSet<ServiceProviderRegistration> toRemove = [];

        // Collects the server name and guid for each service handled; only services recorded here
        // can end up in the agent's service list.
        Dictionary<ServiceName, NameAndGuidListRecord> serviceToNameAndGuid = [];

        foreach (var service in services)
        {
            // Cancellation is checked between services, so a cancelled sync may leave earlier
            // services already created or updated on the server.
            cancellationToken.ThrowIfCancellationRequested();

            Logger.Verbose("{Service} Syncing the service definition with the server",
                service.Registration.Metadata.Name);

            var metadata = service.Registration.Metadata;
            var remoteService = remoteServiceLookup[metadata.Name].FirstOrDefault();
            if (remoteService == null)
            {
                ServiceRequest request = new()
                {
                    Name = metadata.Name.ToString(),
                    Version = service.Version.ToString(),
                    SettingKeys = metadata.SettingsTemplate.ToList()
                };
                // SetCloudServiceAsync throws on a server error or missing content, which ends the
                // whole sync.
                var serviceListRecord = await SetCloudServiceAsync(request, cancellationToken);
                if (serviceListRecord == null)
                {
                    Logger.Warning("{Service} Service could not be set on the server",
                        service.Registration.Metadata.Name);
                    continue;
                }

                static NameAndGuidListRecord MapToNameAndGuid(ServiceListRecord svc)
                {
                    return new NameAndGuidListRecord
                    {
                        Guid = svc.Guid,
                        Name = svc.Name,
                    };
                }

                // A fresh record is built from the created service, so the feature upsert sees the
                // server's guid and any features the server returned.
                remoteService = new ServiceListRecord
                {
                    Features = serviceListRecord.Features,
                    Version = serviceListRecord.Version,
                    Guid = serviceListRecord.Guid,
                    Name = serviceListRecord.Name,
                };

                await UpsertServiceFeatureAsync(service, remoteService, cancellationToken);

                // Dictionary.Add throws ArgumentException if two local registrations share a name.
                serviceToNameAndGuid.Add(service.Registration.Metadata.Name, MapToNameAndGuid(serviceListRecord));
            }
            else
            {
                // Versions are compared component by component as numbers, not as text: local
                // 1.10.0 against remote 1.2.0 counts as newer because 10 > 2. An absent or
                // malformed server version throws and ends the sync.
                var remoteVersion = new Version(remoteService.Version ??
                                                throw new InvalidOperationException("Missing server version"));
                var localVersion = service.Version;
                static NameAndGuidListRecord MapToNameAndGuid(ServiceListRecord svc)
                {
                    return new NameAndGuidListRecord
                    {
                        Guid = svc.Guid,
                        Name = svc.Name,
                    };
                }

                // Recorded before the version check, so an equal or newer service stays in the
                // agent list even if its update fails below; an older one is recorded too but is
                // filtered out before the join.
                serviceToNameAndGuid.Add(service.Registration.Metadata.Name, MapToNameAndGuid(remoteService));

                // Local newer than remote: the server definition is replaced and the features are
                // brought in line, first upserting the local ones, then deleting remote ones
                // missing locally.
                if (localVersion > remoteVersion)
                {
                    ServiceRequest request = new()
                    {
                        Name = metadata.Name.ToString(),
                        Version = service.Version.ToString(),
                        SettingKeys = metadata.SettingsTemplate.ToList()
                    };
                    var details = await UpdateCloudServiceAsync(request, remoteService.Guid, cancellationToken);

                    if (details == null)
                    {
                        Logger.Warning("{Service} Service could not be updated on the server",
                            service.Registration.Metadata.Name);
                        continue;
                    }

                    await UpsertServiceFeatureAsync(service, details, cancellationToken);
                    // Uses the record returned by the update, so deletions are decided against the
                    // features as they stand after it.
                    await RemoveRemoteServiceFeaturesAsync(service, details, cancellationToken);
                }
                else if (localVersion < remoteVersion)
                {
                    // An older local version is dropped from the returned list and, through the
                    // filter below, from the agent's service list.
                    toRemove.Add(service);

                    Logger.Warning("Service {Name} is deprecated and requires an update",
                        service.Registration.Metadata.Name);
                }
            }
        }

        // Keeps the input order of the remaining registrations.
        var existingServices = services.Where(svc => !toRemove.Contains(svc)).ToImmutableArray();

        // A fresh agent request supplies the local fields compared below; a missing agent name
        // becomes empty.
        var currentAgentConfig = ConfigurationService.CreateNewAgentRequest();
        currentAgentConfig.Name = selridorSettings.AgentName ?? string.Empty;

        // Inner join by service name: a registration with no recorded name and guid is left out,
        // and each match contributes the server's name and guid.
        currentAgentConfig.Services = existingServices
            .Select(s => s.Registration.Metadata)
            .Join(serviceToNameAndGuid, o => o.Name, i => i.Key, (_, nameAndGuidValuePair) => nameAndGuidValuePair.Value)
            .ToList();

        // ShouldUpdateAgentDetails also answers true when its comparison throws, so an uncertain
        // comparison leads to an update.
        if (ShouldUpdateAgentDetails(currentAgentConfig, originalAgentDetails))
        {
            // The update needs the agent guid from settings; a null guid throws here after all
            // service changes have already been sent.
            ArgumentNullException.ThrowIfNull(selridorSettings.AgentGuid);
            await UpdateAgentAsync(currentAgentConfig, selridorSettings.AgentGuid, cancellationToken);
        }

        // Returns the config from the details read at the start; it is null when those details
        // were null.
        return (services: existingServices, remoteAgentConfig: originalAgentDetails?.AgentConfig);
    }

    /// <summary>
    /// Posts to the agent's reset endpoint and turns any nonzero ErrorCode into ServerException.
    /// </summary>
    public async Task SignalAgentStartingAsync(string agentGuid, CancellationToken cancellationToken)
    {
        var url = $"agent/agents/{agentGuid}/reset";
        var responseObject = await _restClient.PostWithErrorResponseAsync(url, cancellationToken);
        if (responseObject.ErrorCode != 0)
        {
            throw new ServerException(responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }
    }

    /// <summary>
    /// Fetches the agent config; a nonzero ErrorCode throws ServerException and a reply without
    /// content throws InvalidOperationException.
    /// </summary>
    public async Task<RemoteAgentConfig> RefreshAgentConfigAsync(string agentGuid, CancellationToken token)
    {
        var url = $"agent/agents/{agentGuid}/agent-config";
        var responseObject =
            await _restClient.SendRequestWithRestResponseAsync<object, RemoteAgentConfig>(url, HttpMethod.Get, cancellationToken: token);

        return responseObject.ErrorCode != 0
            ? throw new ServerException(responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"))
            : responseObject.Content ?? throw new InvalidOperationException("Missing content");
    }

    /// <summary>
    /// Polls an async job every 2 s until it reports finished and returns its Success flag. Unlike
    /// DeleteContainerAsTaskAsync, nothing is caught: a missing job, a missing Finished or Success
    /// value, or cancellation during the delay all reach the caller.
    /// </summary>
    public async Task<bool> WaitForFinishTaskAsync(string jobId, CancellationToken cancellationToken)
    {
        TimeSpan elapsedTime = new();
        TimeSpan waitingTime = TimeSpan.FromSeconds(2);
        Cloud.Models.Status status;

        do
        {
            var asyncJobResult = await _cloudAsyncJobProvider.GetAsyncJobAsync(jobId, cancellationToken);

            status = asyncJobResult ??
                     throw new InvalidOperationException(
                         $"Server doesn't return information about async task with Id = '{jobId}'");

            if (status.Finished == null)
            {
                throw new InvalidOperationException(
                    $"Server doesn't return information about async task finished with Id = '{jobId}'");
            }

            if ((bool)status.Finished)
            {
                break;
            }

            // Same pacing as the delete poll: the waiting line is logged about every 5 minutes,
            // then the counter restarts.
            if (elapsedTime >= TimeSpan.FromMinutes(5))
            {
                Logger.Information("Waiting for finish async server task: {Guid}", jobId);
                elapsedTime = new TimeSpan();
            }

            await Task.Delay(waitingTime, cancellationToken);
            elapsedTime += waitingTime;
        } while (!(bool)status.Finished);

        return status.Success ??
               throw new InvalidOperationException(
                   $"Server doesn't return information about async task success with Id = '{jobId}'");
    }

    /// <summary>
    /// Posts a heartbeat and returns the server's details; errors follow the same rule as
    /// RefreshAgentConfigAsync.
    /// </summary>
    public async Task<HeartBeatDetails> SendHeartbeatAsync(string agentGuid, CancellationToken cancellationToken)
    {
        var url = $"agent/agents/{agentGuid}/heartbeat";
        var responseObject =
            await _restClient.SendRequestWithRestResponseAsync<object, HeartBeatDetails>(url, HttpMethod.Post, cancellationToken: cancellationToken);

        return responseObject.ErrorCode != 0
            ? throw new ServerException(responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"))
            : responseObject.Content ?? throw new InvalidOperationException("Missing content");
    }

    /// <summary>
    /// Reads the server's service list, retrying until a reply has content and ErrorCode 0. The
    /// first request goes out at once and each retry waits 30 seconds first; there is no retry
    /// count, so the loop ends only on a good reply or a thrown exception.
    /// </summary>
    private async Task<List<ServiceListRecord>> GetCloudServiceFromServerAsync(CancellationToken cancellationToken)
    {
        try
        {
            var url = "agent/services";

            RestResponseObject<List<ServiceListRecord>>? serviceResponse = null;
            var waitForRetry = false;
            while (serviceResponse?.Content == null || serviceResponse.ErrorCode != 0)
            {
                if (waitForRetry)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30));
                }

                serviceResponse = await _restClient.SendRequestWithRestResponseAsync<object, List<ServiceListRecord>>(url, HttpMethod.Get, cancellationToken: cancellationToken);
                waitForRetry = true;
            }

            // The loop condition guarantees Content is not null here.
            return serviceResponse.Content;
        }
        catch (Exception ex)
        {
            Logger.ErrorWithSource(ex, "has thrown an exception", nameof(CloudRestService), nameof(GetCloudServiceFromServerAsync));
            // Errors, including cancellation, are logged and passed on to the caller.
            throw;
        }
    }

    /// <summary>
    /// PUTs the full agent request to the agent's URL and throws ServerException when the reply is
    /// not a success.
    /// </summary>
    private async Task UpdateAgentAsync(AgentRequest updateAgentRequest, string agentGuid,
        CancellationToken cancellationToken)
    {
        Logger.Information("Updating agent data");

        UrlBuilder urlBuilder = new($"agent/agents/{agentGuid}");

        var responseObject = await _restClient.SendRequestWithRestResponseAsync<AgentRequest, AgentDetails>(
            urlBuilder.Build(),
            HttpMethod.Put,
            updateAgentRequest,
            cancellationToken: cancellationToken);

        if (!responseObject.IsSuccess)
        {
            throw new ServerException(responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }
    }

    /// <summary>
    /// Decides whether the server's agent record differs from the locally built request. Returns
    /// true for missing server details, any differing scalar field, a service list on only one
    /// side, a different service count or a current service name absent on the server; returns
    /// false otherwise, including when both service lists are null.
    /// </summary>
    private bool ShouldUpdateAgentDetails(AgentRequest currentDetails, AgentDetails? agentDetails)
    {
        try
        {
            if (agentDetails == null)
            {
                return true;
            }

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

            // Service lists are compared by count plus name membership: order is ignored, and each
            // current name must appear somewhere in the server list.
            switch (currentDetails.Services)
            {
                // services
                case not null when agentDetails.Services != null:
                {
                    if (currentDetails.Services.Count != agentDetails.Services.Count)
                    {
                        return true;
                    }

                    if (currentDetails.Services.Any(service => agentDetails.Services.All(s => s.Name != service.Name)))
                    {
                        return true;
                    }

                    break;
                }
                // Exactly one side having a list counts as a change.
                case not null when agentDetails.Services == null:
                case null when agentDetails.Services != null:
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            // An exception during the comparison is logged and falls through to the final return
            // true.
            Logger.ErrorWithSource(ex, "Can't check agent update", nameof(CloudRestService), nameof(ShouldUpdateAgentDetails));
        }

        return true;
    }

    /// <summary>
    /// PUTs one feature's updated definition by its server guid; a nonzero ErrorCode throws
    /// ServerException naming the feature.
    /// </summary>
    private async Task UpdateServiceFeatureAsync(ServiceFeatureUpdateRequest serviceFeatureUpdateRequest, string featureGuid,
        CancellationToken cancellationToken)
    {
        var url = $"agent/service-features/{featureGuid}";
        var responseObject =
            await _restClient.SendRequestWithRestResponseAsync<ServiceFeatureUpdateRequest, ServiceFeatureListRecord>(url, HttpMethod.Put,
                serviceFeatureUpdateRequest, cancellationToken);

        if (responseObject.ErrorCode != 0)
        {
            throw new ServerException("Feature registration failed: " + serviceFeatureUpdateRequest.Name,
                responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }
    }

    /// <summary>
    /// Deletes each server feature whose name matches no local feature of the registration; a null
    /// record does nothing. The first failed reply throws ServerException and stops the loop,
    /// leaving later features in place.
    /// </summary>
    private async Task RemoveRemoteServiceFeaturesAsync(ServiceProviderRegistration registration, ServiceListRecord? remoteService,
        CancellationToken cancellationToken)
    {
        if (remoteService == null)
        {
            return;
        }

        foreach (var feature in remoteService.Features.Where(
                     feature => registration.Features.All(f => f.Metadata.Name != new FeatureName(feature.Name))))
        {
            var url = $"agent/service-features/{feature.Guid}";
            var responseObject =
                await _restClient.SendRequestWithRestResponseAsync<object, object>(url, HttpMethod.Delete, cancellationToken: cancellationToken);

            if (!responseObject.IsSuccess)
            {
                throw new ServerException("Remove service feature failed: " + feature.Name,
                    responseObject.ErrorCode,
                    responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
            }

            Logger.Information("Remove deprecated feature: {Feature}", feature.Name);
        }
    }

    /// <summary>
    /// Registers a new feature and throws ServerException naming the feature on a nonzero
    /// ErrorCode.
    /// </summary>
    private async Task SetCloudFeatureAsync(ServiceFeatureRequest serviceFeatureRequest, CancellationToken cancellationToken)
    {
        var responseObject =
            await _restClient.SendRequestWithRestResponseAsync<ServiceFeatureRequest, ServiceFeatureListRecord>(
                "agent/service-features", HttpMethod.Post, serviceFeatureRequest, cancellationToken);

        if (responseObject.ErrorCode != 0)
        {
            throw new ServerException("Feature registration failed " + serviceFeatureRequest.Name,
                responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }
    }

    /// <summary>
    /// Creates a service; returns the server's record only when ErrorCode is 0 and content is
    /// present, otherwise throws ServerException with the service name.
    /// </summary>
    private async Task<ServiceListRecord?> SetCloudServiceAsync(ServiceRequest serviceRequest,
        CancellationToken cancellationToken)
    {
        var responseObject =
             await _restClient.SendRequestWithRestResponseAsync<ServiceRequest, ServiceListRecord>("agent/services",
                HttpMethod.Post, serviceRequest, cancellationToken);

        return (responseObject.ErrorCode != 0 || responseObject.Content == null)
            ? throw new ServerException("Service registration failed: " + serviceRequest.Name, responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"))
            : responseObject.Content;
    }

    /// <summary>
    /// Same checks as SetCloudServiceAsync, but PUTs to the existing service's guid.
    /// </summary>
    private async Task<ServiceListRecord?> UpdateCloudServiceAsync(ServiceRequest serviceRequest, string guid,
        CancellationToken cancellationToken)
    {
        var url = $"agent/services/{guid}";
        var responseObject =
            await _restClient.SendRequestWithRestResponseAsync<ServiceRequest, ServiceListRecord>(url, HttpMethod.Put, serviceRequest, cancellationToken);

        return (responseObject.ErrorCode != 0 || responseObject.Content == null)
            ? throw new ServerException("Service registration failed: " + serviceRequest.Name, responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"))
            : responseObject.Content;
    }

    /// <summary>
    /// Makes the server's features match the local feature list by name: features missing on the
    /// server are created under the service's name and guid, and existing ones are updated in
    /// place. Features found only on the server are left to RemoveRemoteServiceFeaturesAsync. The
    /// first failing call throws and stops the loop.
    /// </summary>
    private async Task UpsertServiceFeatureAsync(ServiceProviderRegistration provider, ServiceListRecord remoteService,
        CancellationToken cancellationToken)
    {
        // Server names are wrapped in FeatureName so they are matched with the same type as the
        // local metadata names; for duplicate names the first one is used.
        var remoteFeatureLookup = remoteService.Features
            .Select(f => new
            {
                Key = new FeatureName(f.Name),
                Value = f,
            })
            .ToLookup(x => x.Key, x => x.Value);

        foreach (var feature in provider.Features)
        {
            var remoteFeature = remoteFeatureLookup[feature.Metadata.Name].FirstOrDefault();
            if (remoteFeature == null)
            {
                ServiceFeatureRequest request = new()
                {
                    Name = feature.Metadata.Name.ToString(),
                    Service = new NameAndGuidListRecord
                    {
                        Name = remoteService.Name,
                        Guid = remoteService.Guid
                    },
                    RequestParameterKeys = feature.Metadata.RequestParameterKeys.ToList(),
                    RequiresRequestParameters = feature.Metadata.AreParametersRequired
                };
                await SetCloudFeatureAsync(request, cancellationToken);
            }
            else
            {
                ServiceFeatureUpdateRequest request = new()
                {
                    Name = feature.Metadata.Name.ToString(),
                    RequestParameterKeys = feature.Metadata.RequestParameterKeys.ToList(),
                    RequiresRequestParameters = feature.Metadata.AreParametersRequired
                };
                // An update is addressed by the feature's server guid, so a server feature without
                // one throws.
                ArgumentNullException.ThrowIfNull(remoteFeature.Guid);
                await UpdateServiceFeatureAsync(request, remoteFeature.Guid, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Reads the server version string; a failed reply throws ServerException and a missing value
    /// throws InvalidOperationException.
    /// </summary>
    public async Task<string> GetServerVersionAsync(CancellationToken cancellationToken)
    {
        const string endpoint = "agent/version";
        var restResponse =
            await _restClient.SendRequestWithRestResponseAsync<object, ValueDTO<string>>(endpoint, HttpMethod.Get, cancellationToken: cancellationToken);

        if (!restResponse.IsSuccess)
        {
            throw new ServerException(restResponse.ErrorCode,
                restResponse.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }

        var serverVersion = restResponse.Content?.Value;
        if (serverVersion == null)
        {
            throw new InvalidOperationException("Missing Server Version");
        }

        return serverVersion;
    }

    /// <summary>
    /// Creates a protected object by type. FILE and EMAIL use the same file-metadata call with no
    /// staging retry; every other type is sent through SendDirMetadataAsync with the parent's guid
    /// and name and goes through HandleNoSpaceOnStagingAsync.
    /// </summary>
    public async Task<ProtectedObjectDetails> CreateProtectedObjectAsync(ProtectedObjectRequest body,
        CancellationToken cancellationToken)
    {
        var restResponse = body.Type switch
        {
            ProtectedObjectType.FILE =>
                await _cloudProtectedObjectProvider.SendFileMetadataAsync(body.ExternalSourceId, body.Name,
                    body.LastWriteTime, body.ContentLength, body.Metadata, body.AdditionalData, body.Parent,
                    cancellationToken),
            ProtectedObjectType.EMAIL =>
                await _cloudProtectedObjectProvider.SendFileMetadataAsync(body.ExternalSourceId, body.Name,
                    body.LastWriteTime, body.ContentLength, body.Metadata, body.AdditionalData, body.Parent,
                    cancellationToken),
            _ =>
                await HandleNoSpaceOnStagingAsync(() => _cloudProtectedObjectProvider.SendDirMetadataAsync(
                    body.ExternalSourceId, body.Name, null, body.Parent.Guid, body.Parent.Name, body.Type,
                    body.Metadata, body.LastWriteTime, body.AdditionalData, cancellationToken), cancellationToken),
        };

        return restResponse;
    }

    /// <summary>
    /// Rejects null or empty guids before calling the provider; pointInTime is passed through
    /// untouched.
    /// </summary>
    public async Task<ProtectedObjectDetails> GetProtectedObjectAsync(string guid, long? pointInTime,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(guid))
        {
            throw new ArgumentException("Guid cannot be null or empty", nameof(guid));
        }

        return await _cloudProtectedObjectProvider.GetAsync(guid, pointInTime, cancellationToken);
    }

    /// <summary>
    /// Same guard as GetProtectedObjectAsync but throws ArgumentNullException, which still derives
    /// from ArgumentException.
    /// </summary>
    public async Task<ProtectedObjectDetails> GetProtectedObjectWithPathAsync(string guid,
        long? pointInTime, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(guid))
        {
            throw new ArgumentNullException(nameof(guid), "Guid couldn't be null or empty");
        }

        return await _cloudProtectedObjectProvider.GetProtectedObjectsWithDirectoryAsync(guid, pointInTime,
            cancellationToken);
    }

    /// <summary>
    /// Hands back the provider's stream directly; the provider takes filterObject before deleted,
    /// the reverse of this signature.
    /// </summary>
    public IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectsChildrenAsync(string parentGuid,
        bool? deleted,
        FilterObjects? filterObject,
        CancellationToken cancellationToken,
        uint size = 100)
    {
        return _cloudProtectedObjectProvider.GetChildrenAsync(parentGuid, filterObject, deleted, cancellationToken,
            size);
    }

    public IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetProtectedObjectsChildrenWithVersionAsync(
        string containerGuid,
        FilterObjects? filterObject,
        CancellationToken cancellationToken,
        uint size = 100)
    {
        return _cloudProtectedObjectProvider.GetChildrenWithVersionsAsync(containerGuid, filterObject,
            token: cancellationToken, size: size);
    }

    /// <summary>
    /// Builds a patch holding only ExternalSourceId and reuses UpdateProtectedObjectAsync for the
    /// null checks.
    /// </summary>
    public async Task<ProtectedObjectDetails> UpdateExternalSourceIdAsync(string guid, string? externalSourceId,
        CancellationToken cancellationToken)
    {
        ProtectedObjectsPatchRequest requestBody = new()
        {
            ExternalSourceId = externalSourceId
        };
        return await UpdateProtectedObjectAsync(guid, requestBody, cancellationToken);
    }

    public async Task<ProtectedObjectDetails> UpdateProtectedObjectAsync(string guid,
        ProtectedObjectsPatchRequest body, CancellationToken cancellationToken)
    {
        // Only null is rejected here; an empty guid is passed on to the provider.
        ArgumentNullException.ThrowIfNull(body, nameof(body));
        ArgumentNullException.ThrowIfNull(guid, nameof(guid));

        return await _cloudProtectedObjectProvider.PatchAsync(guid, body, cancellationToken);
    }

    /// <summary>
    /// Returns the provider's recursive directory and file counts as a tuple.
    /// </summary>
    public async Task<(int DirsCount, int FilesCount)> GetProtectedObjectContainerCountRecursive(
        string protectedObjectGuid,
        CancellationToken cancellationToken)
    {
        var protectedObjectCountDetails =
            await _cloudProtectedObjectProvider.GetCountRecursiveAsync(protectedObjectGuid, cancellationToken);
        return (protectedObjectCountDetails.DirsCount, protectedObjectCountDetails.FilesCount);
    }

    public async Task<bool> SendOptionalPropertiesAsync(string taskGuid,
        Dictionary<string, string> optionalProperties, HttpMethod method, CancellationToken cancellationToken)
    {
        // The HTTP method only selects the provider's flag: PATCH sets it and any other method
        // clears it. The result is always true when no exception is thrown.
        await _cloudTaskProvider.SendOptionalPropertiesAsync(taskGuid, optionalProperties, method == HttpMethod.Patch,
            cancellationToken);
        return true;
    }

    /// <summary>
    /// Turns diagnostic counters into a percentage and a ProgressDetails record and sends them.
    /// Progress is floor((successful + skipped) / total × 100), capped at 100 and 0 when the total
    /// is 0; the last report is always 100.
    /// </summary>
    public async Task<RestResponseObject<ErrorResponse>> SendTaskProgressAsync(Infrastructure.Diagnostics.DiagnosticData data,
        bool isLast, CancellationToken token)
    {
        var progress = 0;
        try
        {
            // Decimal division avoids integer truncation: 30 successful and 10 skipped of 160 give
            // 40 / 160 × 100 = 25, and 7 of 9 gives 77.7…, floored to 77.
            progress = data.TotalCounter.ObjectCount != 0
                ? (int)Math.Floor((decimal)(data.Counter.SuccessfulObjects + data.Counter.SkippedObjects) /
                                  data.TotalCounter.ObjectCount * 100.0m)
                : 0;
            // Counts can exceed the total, for example 110 of 100 giving 110, so the value is
            // capped.
            if (progress > 100)
            {
                progress = 100;
            }
        }
        catch (Exception ex)
        {
            // If the calculation throws, progress stays 0 and the report is still sent.
            Logger.Error(ex, "Value: {@Data}", data);
        }

        if (isLast)
        {
            progress = 100;
        }

        // On the last report the seventh value is whatever the counters do not account for: a
        // total of 100 with 80 successful and 15 skipped gives 5; earlier reports send 0.
        var counter = new ProgressDetails(
            data.TotalCounter.Size,
            data.Counter.SkippedSize,
            data.TotalCounter.ObjectCount,
            data.Counter.SkippedObjects,
            data.TotalCounter.DirectoryCount,
            data.Counter.SuccessfulObjects,
            // we don't know which objects was skipped explicitly by agent
            isLast ? data.TotalCounter.ObjectCount - (data.Counter.SuccessfulObjects + data.Counter.SkippedObjects) : 0,
            data.Counter.SuccessfulDirectories,
            data.DeltaCounter.Size,
            data.DeltaCounter.SuccessfulObjects);

        Logger.Information("Task progress: {Progress}%", progress);

        return await SendTaskProgressAsync(data.TaskId, counter, progress, token);
    }

    /// <summary>
    /// Validates and PUTs a PROGRESS update for the task. Exceptions that TaskStateHandler marks as
    /// interrupting are rethrown; any other, including the argument checks below, is logged and
    /// then surfaces as InvalidOperationException, because no response was stored.
    /// </summary>
    public async Task<RestResponseObject<ErrorResponse>> SendTaskProgressAsync(string taskId, ProgressDetails data,
        long progress, CancellationToken cancellationToken)
    {
        RestResponseObject<ErrorResponse>? response = null;
        try
        {
            if (string.IsNullOrWhiteSpace(taskId))
            {
                throw new ArgumentException(
                    "Field 'taskId' cannot be null, empty or consists only of white-space characters");
            }

            // The accepted range is 0 to 100 inclusive.
            if (progress is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(progress));
            }

            var url = $"agent/tasks/{taskId}/progress";
            ProgressDTO progressDto = new()
            {
                Value = progress,
                Type = "PROGRESS",
                ProgressDetails = data
            };
            response = await _restClient.SendRequestWithRestResponseAsync<ProgressDTO, ErrorResponse>(url,
                    HttpMethod.Put, progressDto, cancellationToken);
        }
        catch (Exception ex)
        {
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }

            Logger.ErrorWithSource(ex, "has thrown an exception", nameof(CloudRestService), nameof(SendTaskProgressAsync));
        }

        return response ?? throw new InvalidOperationException("Missing response");
    }

    /// <summary>
    /// Forwards the state to the task provider; the returned 0 does not reflect the server's reply.
    /// </summary>
    public async Task<int> SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken cancellationToken)
    {
        await _cloudTaskProvider.SendTaskStateAsync(taskGuid, state, cancellationToken);
        return 0;
    }

    /// <summary>
    /// Asks the server to turn the task into a forced full backup; a nonzero ErrorCode throws
    /// ServerException.
    /// </summary>
    public async Task ChangeTaskToFullBackupAsync(string guid, CancellationToken cancellationToken)
    {
        var url = $"agent/tasks/{guid}/convert-to-force-full-backup";
        var responseObject = await _restClient.PostWithErrorResponseAsync(url, cancellationToken);
        if (responseObject.ErrorCode != 0)
        {
            throw new ServerException(responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }
    }

    /// <summary>
    /// Deletes unprotected objects in one request; the result is true only when ErrorCode is 0 and
    /// the reply has content, so a success with an empty body also reads as false.
    /// </summary>
    public async Task<bool> DeleteUnprotectedObjectAsync(IReadOnlyCollection<UnprotectedObjectRequest> body,
        CancellationToken cancellationToken)
    {
        var url = Constants.UnprotectedObjectsEndpoint.BaseEndpoint ?? "";
        var responseObject =
            await _restClient.SendRequestWithRestResponseAsync<IEnumerable<UnprotectedObjectRequest>, object>(url, HttpMethod.Delete, body, cancellationToken);

        return responseObject is { ErrorCode: 0, Content: not null };
    }

    /// <summary>
    /// Streams all unprotected objects from the provider for the given types, with a size of 100.
    /// </summary>
    public IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(
        IReadOnlyCollection<string>? types = null, CancellationToken cancellationToken = default)
    {
        return _cloudUnprotectedObjectProvider.GetAllUnprotectedObjectsAsync(types, size: 100, cancellationToken);
    }

    public Task<bool> SendUnprotectedObjectsAsync(IReadOnlyCollection<UnprotectedObjectRequest> body,
        CancellationToken cancellationToken)
    {
        return _cloudUnprotectedObjectProvider.SendUnprotectedObjectsAsync(body, cancellationToken);
    }

    /// <summary>
    /// PUTs the message preview for a protected object; true only when ErrorCode is 0, whatever the
    /// body holds.
    /// </summary>
    public async Task<bool> SetMessagePreviewAsync(string protectedObjectGuid, ICollection<TeamsMessage> messages,
        CancellationToken token = default)
    {
        var url = $"agent/protected-objects/{protectedObjectGuid}/preview";
        var responseObject = await _restClient.SendRequestWithRestResponseAsync<ICollection<TeamsMessage>, object>(url, HttpMethod.Put, messages, token);
        return responseObject is { ErrorCode: 0 };
    }

    /// <summary>
    /// Reads the preview as a raw stream and deserialises it as UTF-8 JSON with Newtonsoft. A
    /// missing stream, bad JSON or any read error yields null.
    /// </summary>
    public async Task<List<TeamsMessage>?> GetMessagesPreviewAsync(string guid,
        CancellationToken cancellationToken = default)
    {
        var url = $"agent/protected-objects/{guid}/preview";
        var stream = await _restClient.GetStreamAsync(url, HttpMethod.Get, cancellationToken);
        if (stream != null)
        {
            try
            {
                using var textReader = new StreamReader(stream, encoding: System.Text.Encoding.UTF8);
                var responseObject =
                    Newtonsoft.Json.JsonConvert.DeserializeObject<List<TeamsMessage>>(textReader.ReadToEnd());
                return responseObject;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The stream is disposed on every path out of the try, whether it succeeded or
                // failed.
                await stream.DisposeAsync();
            }
        }

        return null;
    }

    public async Task<bool> TryAddTeamAsync(TeamsRequest request, CancellationToken cancellationToken = default)
    {
        return await _cloudEntityProvider.TryAddTeamMetadataAsync(request, cancellationToken);
    }

    /// <summary>
    /// Fetches team metadata whose Metadata field is itself a JSON string and deserialises it into
    /// TeamMetadata. A failed reply throws ServerException; a reply without content throws
    /// ArgumentNullException.
    /// </summary>
    public async Task<TeamMetadata> GetTeamMetadataAsync(string teamId, CancellationToken cancellationToken)
    {
        var url =
            $"agent/protected-entity/teams/{teamId}/metadata";
        var responseObject = await _restClient.SendRequestWithRestResponseAsync<object, TeamsResponse>(url, HttpMethod.Get, cancellationToken: cancellationToken);

        if (!responseObject.IsSuccess)
        {
            throw new ServerException(responseObject.ErrorCode,
                responseObject.ErrorResponse ?? throw new InvalidOperationException("Missing error response"));
        }

        return responseObject.Content is null
            ? throw new ArgumentNullException(nameof(responseObject.Content))
            : Newtonsoft.Json.JsonConvert.DeserializeObject<TeamMetadata>(responseObject.Content?.Metadata ?? "");
    }

    public async Task<bool> TryAddSiteAsync(SiteSharePointRequest request, CancellationToken cancellationToken = default)
    {
        return await _cloudEntityProvider.TryAddSiteMetadataAsync(request, cancellationToken);
    }

    public async Task<SiteMetadata?> GetSiteMetadataAsync(string siteGuid, CancellationToken cancellationToken)
    {
        return await _cloudEntityProvider.GetSiteMetadataAsync(siteGuid, cancellationToken);
    }

    public async Task<bool> TryAddSitesAsync(IEnumerable<SharePointSiteRequest> requests, CancellationToken cancellationToken)
    {
        return await _cloudEntityProvider.TryAddSiteAsync(requests, cancellationToken);
    }

    /// <summary>
    /// Collects all occurrences of a series master into a list before returning.
    /// </summary>
    public async Task<List<ProtectedObjectDetails>> GetEventOccurrencesAsync(string seriesMasterGuid,
        CancellationToken cancellationToken)
    {
        return await _cloudProtectedObjectProvider
            .GetProtectedObjectsEventOccurenceAsync(seriesMasterGuid, cancellationToken)
            .ToListAsync();
    }

    public Task<string> RestoreProtectedObjectAsync(List<string> body, CancellationToken token)
    {
        return _cloudProtectedObjectProvider.RestoreAsync(body, token);
    }

    public Task<bool> RestoreFinishedAsync(List<string> body, CancellationToken token)
    {
        return _cloudProtectedObjectProvider.RestoreFinishedAsync(body, token);
    }

    /// <summary>
    /// Posts group metadata directly; true when the reply's ErrorCode is 0.
    /// </summary>
    public async Task<bool> TryAddGroupAsync(GroupRequest request, CancellationToken cancellationToken = default)
    {
        const string url =
            "agent/protected-entity/group/metadata";
        var restResponse = await _restClient.SendRequestWithRestResponseAsync<GroupRequest, object>(url, HttpMethod.Post, request, cancellationToken);

        return restResponse is { ErrorCode: 0 };
    }

    /// <summary>
    /// Blocks while the last staging-retried call on this instance saw a full staging area, logging
    /// and waiting retryTime each round, and returns at once when the flag is clear. The flag
    /// changes only inside HandleNoSpaceOnStagingAsync, so the wait ends when another call on this
    /// instance succeeds; cancellation throws from the delay.
    /// </summary>
    public async Task WaitForStagingAsync(string className, string methodName, TimeSpan retryTime,
        CancellationToken cancellationToken)
    {
        var noSpaceOnStagingRetryCounter = 0;
        while (_stageFull)
        {
            noSpaceOnStagingRetryCounter++;
            Logger.WarningWithSource("No space on staging. Waiting for {Time} (#{CurrentRetryCount})", className, methodName, retryTime,
                noSpaceOnStagingRetryCounter);
            await Task.Delay(retryTime, cancellationToken);
        }
    }

    /// <summary>
    /// Runs funcAsync and retries it while the server answers with ServerException code -3012,
    /// which the code logs as no space on staging. Other exceptions pass straight through without
    /// touching _stageFull. methodName is filled with the caller's name for the log.
    /// </summary>
    private async Task<T> HandleNoSpaceOnStagingAsync<T>(Func<Task<T>> funcAsync, CancellationToken cancellationToken, [System.Runtime.CompilerServices.CallerMemberName] string methodName = "")
    {
        // Counts attempts: failed attempts 1 to 720 each wait one minute, and the 721st failure
        // has a counter of 721 > 720 and rethrows, so there are at most 721 calls and 720 waits.
        var currentRetryCount = 0;
        do
        {
            currentRetryCount++;
            try
            {
                var data = await funcAsync();
                // Any success clears the shared flag, which releases callers waiting in
                // WaitForStagingAsync.
                _stageFull = false;
                return data;
            }
            catch (ServerException e) when (e.Code == -3012)
            {
                // Set before the retry check, so the flag stays set after the final rethrow.
                _stageFull = true;
                if (currentRetryCount > _noSpaceOnStagingRetryCount)
                {
                    throw;
                }

                Logger.WarningWithSource("No space on staging. Waiting for {Time} (#{CurrentRetryCount})", nameof(CloudRestService), methodName, _noSpaceOnStagingWaitTime,
                    currentRetryCount);
                // Cancellation before or during this wait throws from Task.Delay, which ends the
                // retries.
                await Task.Delay(_noSpaceOnStagingWaitTime, cancellationToken);
            }
        } while (!cancellationToken.IsCancellationRequested);

        // Reached only if the token is cancelled after a wait completes and before the loop
        // condition is checked.
        throw new InvalidOperationException("Method finished abnormally");
    }
}
