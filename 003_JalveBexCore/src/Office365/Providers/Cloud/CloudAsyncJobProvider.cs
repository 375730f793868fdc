/*
 * Fetches the status of an asynchronous agent job from the cloud API, through a client that is
 * built once per instance for one task and one server.
 */
namespace JalveBex.Core.Office365.Providers.Cloud;

using JalveBex.Core.Cloud;
using global::Autofac;
using JalveBex.Core.Infrastructure.Services;
using Microsoft.Kiota.Abstractions;
using Serilog;
using Status = JalveBex.Core.Cloud.Models.Status;

public class CloudAsyncJobProvider : ICloudAsyncJobProvider
{
    private readonly CloudClient _restClient;

    public CloudAsyncJobProvider(string taskGuid, ILogger logger, string serverAddress, CloudClientFactory.Factory clientFactory)
    {
        _restClient = clientFactory.Invoke("https://" + serverAddress, taskGuid, logger);
    } 
    
    public Task<Status?> GetAsyncJobAsync(string jobId, CancellationToken cancellationToken)
    {
        return _restClient.Api.Agent.AsyncJob[jobId].GetAsync(null, cancellationToken);
    }
    
    public delegate ICloudAsyncJobProvider Factory(string taskId);
}
