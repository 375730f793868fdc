/*
 * Fetches the agent's next task from the cloud API and reports task state back to it, with both
 * calls going through one client bound to the configured server and task GUID. GetNextTaskAsync
 * wraps a returned task DTO with the injected task factory and turns server errors into a
 * CloudErrorCodes value instead of throwing. SendTaskStateAsync converts the TaskState with the
 * mapper before the PUT.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Services;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Mappers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using HttpHeaderKey = JalveBex.Core.SelridorRestCommunication.HttpHeaderKey;

namespace JalveBex.Core.Services;

public class CloudService : ICloudService
{
    public delegate ICloudService Factory(string taskId, string featureId);
    private readonly CloudClient _cloudClient;
    
    private readonly ILogger _logger;
    private readonly CloudTask.Factory _taskFactory;
    private readonly CloudMapper _cloudMapper;

    public CloudService(
        string taskGuid, 
        ILogger logger, 
        CloudTask.Factory taskFactory,
        CloudClientFactory.Factory clientFactory,
        CloudMapper.Factory cloudMapperFactory,
        string serverAddress)
    {
        ArgumentNullException.ThrowIfNull(serverAddress);
        
        // The https scheme is always prepended, so serverAddress has to be a bare host, optionally
        // with a port, rather than a full URL.
        _cloudClient = clientFactory($"https://{serverAddress}", taskGuid, logger);
        _logger = logger;
        _taskFactory = taskFactory;
        _cloudMapper = cloudMapperFactory(logger);
    }
    
    /// <summary>
    /// Returns OK with every other element null when the server has no new task. Server errors
    /// become an error code. Any other exception, including cancellation, propagates to the caller.
    /// </summary>
    public async Task<(ICloudTask? NextTask, List<string>? RunningTasks, CloudErrorCodes ErrorCode, List<NextTaskFeatureToggleDTO>? FeatureToggles)> GetNextTaskAsync(string? agentGuid, CancellationToken token = default)
    {
        try
        {
            var result = await _cloudClient.Api.Agent.Tasks.Next.GetAsync(
                config =>
                {
                    // A null agent GUID still sends the header, with an empty value.
                    config.Headers.Add(HttpHeaderKey.JALVEBEX_AGENT_GUID, agentGuid ?? "");
                },
                cancellationToken: token);

            ICloudTask? nextTask = null;
            if (result?.NewTask != null)
            {
                nextTask = _taskFactory(result.NewTask);
            }
            
            // OK is returned even when the response body is null, in which case all three data
            // elements are null.
            return (nextTask, result?.RunningTasks ?? null, CloudErrorCodes.OK, result?.FeatureToggles ?? null);
        }
        catch (ServerException serverException)
        {
            // The server's numeric code is cast directly, so a code with no matching enum member
            // still yields a value, which will not equal IncompatibleAgentVersion.
            CloudErrorCodes serverErrorCode = (CloudErrorCodes) serverException.Code;
                
            if (serverErrorCode == CloudErrorCodes.IncompatibleAgentVersion)
            {
                // Returned without logging, so the caller can react to a version mismatch by its
                // code alone.
                return (null, null, serverErrorCode, null);
            }
            
            _logger.ErrorWithSource(serverException, "has thrown an exception", nameof(CloudService), nameof(GetNextTaskAsync));
        }
        
        // Reached only after a server error other than IncompatibleAgentVersion has been logged.
        return (null, null, CloudErrorCodes.Other, null);
    }
    
    public async Task<int> SendTaskStateAsync(string taskGuid, TaskState taskState, CancellationToken token = default)
    {
        await _cloudClient.Api.Agent.Tasks[taskGuid].State.PutAsync(
            _cloudMapper.Map(taskState),
            cancellationToken: token);
        
        // Always returns 0. A failed PUT surfaces only as an exception from the client.
        return 0;
    }
}
