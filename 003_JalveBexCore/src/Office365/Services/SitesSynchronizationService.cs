/*
 * Sorts the site requests so those without a parent site come first, cuts them into chunks of 100
 * and sends each chunk with TryAddSitesAsync. Every chunk adds to Total, and only accepted chunks
 * add to Success. Interrupting errors are rethrown; others are logged, and the result is still
 * returned.
 */
using JalveBex.Core.DTO.SharePoint;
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
/// Sends the tenant's sites to the server in batches, parent sites first. Sites that could not be
/// read from the tenant count as one more failure, so the import is then not complete.
/// </summary>
public class SitesSynchronizationService(ILogger logger, FeatureHelper featureHelper) : ISitesSynchronizationService
{
    public delegate ISitesSynchronizationService Factory(ILogger logger, FeatureHelper featureHelper);

    private const int BatchSize = 100;

    private ILogger Logger { get; } = logger;

    public async Task<JobResult> ImportCloudSitesAsync(IImportCloudTask cloudTask, ICloudRestService cloudRestService,
        SharePointSiteResult<SharePointSiteRequest> cloudSites)
    {
        var jobResult = new JobResult();
        try
        {
            // OrderBy puts false before true and is stable, so parentless sites lead and keep
            // their order. For example, 230 sites give chunks of 100, 100 and 30, never an empty
            // chunk.
            foreach (var batch in cloudSites.Items.OrderBy(site => site.ParentSiteId != null).Chunk(BatchSize))
            {
                jobResult.Total += batch.Length;
                if (await cloudRestService.TryAddSitesAsync(batch, cloudTask.CancellationSource.Token))
                {
                    jobResult.Success += batch.Length;
                    featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(batch.Length));
                }
                else
                {
                    Logger.Error("Could not synchronize sites: {SiteNames}", batch.Select(x => x.DisplayName));
                }
            }
        }
        catch (Exception ex) when (TaskStateHandler.ShouldInterruptTask(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Site import failed");
        }

        // This runs even after a logged error. The extra Total without a matching Success keeps
        // the result short of complete: 230 sent and accepted sites give 230 of 231.
        if (!cloudSites.IsFullySuccessful)
        {
            jobResult.Total += 1;
        }

        return jobResult;
    }
}
