/*
 * Reads group requests from an async stream, collects them into batches of up to 100 and sends
 * each batch with TryAddGroupsAsync. It does this through the local ProcessBatchAsync, which
 * shares the batch list and the JobResult with the loop. Errors that should interrupt the task are
 * rethrown; any other error is logged and the counts so far are returned.
 */
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Services.Api;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Services;

/// <summary>
/// Sends the tenant's groups, or its teams, to the server in batches. Total counts every group
/// sent; Success counts the groups of the batches the server accepted.
/// </summary>
public class GroupsSynchronizationService(ILogger logger, FeatureHelper featureHelper) : IGroupsSynchronizationService
{
    public delegate IGroupsSynchronizationService Factory(ILogger logger, FeatureHelper featureHelper);

    private const int BatchSize = 100;

    private ILogger Logger { get; } = logger;

    public async Task<JobResult> ImportCloudGroupsAsync(ICloudTask cloudTask, ICloudRestService restService,
        IAsyncEnumerable<Office365GroupRequest> groupRequestsAsyncEnumerable, bool onlyTeamsGroup = false)
    {
        var jobResult = new JobResult();
        var batchRequests = new List<Office365GroupRequest>();
        try
        {
            // The task's token is handed to the enumerator and to every server call.
            await foreach (var group in groupRequestsAsyncEnumerable.WithCancellation(cloudTask.CancellationSource.Token))
            {
                batchRequests.Add(group);
                if (batchRequests.Count >= BatchSize)
                {
                    await ProcessBatchAsync();
                    batchRequests.Clear();
                }
            }

            // Sends the remainder: with 250 groups, the loop sends 100 and 100 and this call sends
            // the last 50. When the count is a multiple of 100, including zero, the list is empty
            // here and Total grows by nothing.
            await ProcessBatchAsync();

            async Task ProcessBatchAsync()
            {
                jobResult.Total += batchRequests.Count;
                // A refused batch adds to Total only, and progress is reported only for accepted
                // groups.
                if (await restService.TryAddGroupsAsync(batchRequests, onlyTeamsGroup, cloudTask.CancellationSource.Token))
                {
                    jobResult.Success += batchRequests.Count;
                    featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(batchRequests.Count));
                }
                else
                {
                    Logger.Error("Could not synchronize groups: {GroupIds}", batchRequests.Select(x => x.GroupGuid));
                }
            }
        }
        catch (Exception ex) when (TaskStateHandler.ShouldInterruptTask(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Group import failed");
        }

        return jobResult;
    }
}
