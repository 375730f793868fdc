/*
 * Uploads a stream of cloud users to a REST service in fixed-size batches and tallies the outcome
 * in a JobResult. ImportCloudUsersAsync stamps each user with the task's service GUID, collects
 * the users into one shared list, and hands each full list to a local ProcessBatchAsync, which
 * updates the totals and reports progress through FeatureHelper. Errors end the import early with
 * the counts gathered so far, except those TaskStateHandler marks as interrupting, which propagate
 * to the caller.
 */
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Services.Api;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using UserRequest = JalveBex.Core.Selridor.DTO.Request.UserRequest;

namespace JalveBex.Core.Office365.Services;

public class UsersSynchronizationService : IUsersSynchronizationService
{
    public delegate IUsersSynchronizationService Factory(
        ILogger logger,
        FeatureHelper featureHelper);

    /// <summary>
    /// Users per call to TryAddUsersAsync; for example 250 users are sent as 100, 100 and then 50
    /// in the final flush.
    /// </summary>
    private const int batchSize = 100;
    private const string RequestUnsupportedQuery = "Request_UnsupportedQuery";
    private readonly FeatureHelper _featureHelper;

    private ILogger Logger { get; }

    public UsersSynchronizationService(ILogger logger, FeatureHelper featureHelper)
    {
        Logger = logger;
        _featureHelper = featureHelper;
    }

    public async Task<JobResult> ImportCloudUsersAsync(IImportCloudTask cloudTask, ICloudRestService cloudRestService, IAsyncEnumerable<UserRequest> cloudUsersAsyncEnumerable)
    {
        ArgumentNullException.ThrowIfNull(cloudTask.CloudSpConfiguration);
        ArgumentNullException.ThrowIfNull(cloudUsersAsyncEnumerable);

        var jobResult = new JobResult();
        var serviceConfigGuid = cloudTask.CloudSpConfiguration.ServiceGuid;

        var batchRequests = new List<UserRequest>();
        try
        {
            await foreach (var cloudUser in cloudUsersAsyncEnumerable)
            {
                cloudUser.ServiceConfig = serviceConfigGuid;
                batchRequests.Add(cloudUser);
                if (batchRequests.Count >= batchSize)
                {
                    await ProcessBatchAsync();
                    // Clearing is required because the local function reads this same list, so
                    // leftover items would be sent again with the next batch.
                    batchRequests.Clear();
                }
            }

            // Flushes whatever remains in the list after the stream ends.
            await ProcessBatchAsync();

            async Task ProcessBatchAsync()
            {
                // Total grows by every attempted user while Success grows only on a successful
                // batch, so a failed batch of 100 leaves Total 100 ahead of Success.
                jobResult.Total += batchRequests.Count;
                var result = await cloudRestService.TryAddUsersAsync(batchRequests, cloudTask.CancellationSource.Token);

                if (result)
                {
                    jobResult.Success += batchRequests.Count;
                    _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(batchRequests.Count));
                }
                else
                {
                    Logger.Error("Could not synchronize users: {CloudUserEmails}", batchRequests.Select(x => x.Email));
                }
            }
        }
        catch (ServiceException ex) when (ex.Error.Code == RequestUnsupportedQuery)
        {
            Logger.Error("Inventory synchronization failed. Message: {Message}", ex.Error.Message);
            return jobResult;
        }
        catch (Exception ex) when (TaskStateHandler.ShouldInterruptTask(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "User import failed");
        }

        return jobResult;
    }
}
