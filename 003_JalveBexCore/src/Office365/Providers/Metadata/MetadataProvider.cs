/*
 * Collects Graph metadata items of one entity type for a restore, while subclasses supply the
 * first page of a container, the container's count and the URI of a single item. The public
 * GetMetadataAsync takes one of two paths. With a known folder or calendar, it lists the whole
 * container and lists it again while the item count differs from the count Graph reports. Without
 * one, it resolves the listed ids through Graph JSON batches.
 */
namespace JalveBex.Core.Office365.Providers.Metadata;

using System.Collections.Generic;
using JalveBex.Core.Office365.DTO.Graph;
using DTO;
using JalveBex.Core.Infrastructure.Extensions;
using Selridor.DTO;
using Microsoft.Graph;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

public abstract class MetadataProvider<T> where T : Entity
{
    protected abstract Task<ICollectionPage<T>> GetMetadataInContainerCollectionPageAsync(string msUserId, string folderId);
    protected abstract Task<long> GetMetadataInContainerCountAsync(string msUserId, string folderId);
    protected abstract Uri GetMetadataURI(string msUserId, string entityId);
    protected ILogger Logger { get; }
    protected Configuration Configuration { get; }
    protected IMSGraphProvider GraphProvider { get; }
    
    protected MetadataProvider(ILogger logger, Configuration configuration, IMSGraphProvider graphProvider)
    {
        Logger = logger;
        Configuration = configuration;
        GraphProvider = graphProvider;
    }

    /// <summary>
    /// Each attempt starts from empty state. For example, with retries 3, a reported count of 10
    /// and 9 distinct items received, the container is listed again, up to three attempts in all,
    /// and the items of the last attempt are returned. A count of 0 ends the loop after one
    /// attempt, and so does a retries value of 1 or less, because the body always runs at least
    /// once.
    /// </summary>
    private async Task<List<T>> GetMetadataInContainerAsync(string msUserId, string folderId, int retries)
    {
        var events = new List<T>();
        var retryCount = 0;
        long count;
        do
        {
            HashSet<string> uniqueEventIds = new();
            events.Clear();
            retryCount++;
            count = await GetMetadataInContainerCountAsync(msUserId, folderId);

            var currentFolderEvents = await GetMetadataInContainerCollectionPageAsync(msUserId, folderId);
            var pageIterator = PageIterator<T>.CreatePageIterator(GraphProvider.GraphClient, currentFolderEvents,
                entity =>
                {
                    // Items with a duplicate id are dropped. The callback returns true either way,
                    // so the iteration goes on.
                    if (!uniqueEventIds.Add(entity.Id))
                    {
                        Logger.Warning("Graph API returned a metadata more than once: {Entity}", entity.Id);
                        return true;
                    }

                    events.Add(entity);
                    return true;
                });
            await pageIterator.IterateAsync();
            if (count != 0 & count != events.Count)
                Logger.Warning("Incorrect count of received metadata items. Count: {Count}, Received: {EventsCount}. Attempt: {RetryCount}", count, events.Count, retryCount);
        } while (count != 0 && count != events.Count && retryCount < retries);

        return events;
    }

    private async Task<List<T>> GetMetadataAsync(string msUserId, List<string> ids, CancellationToken cancellationToken)
    {
        List<T> items = new();

        // Each original id is paired with a new GUID, which serves as the id of its batch request.
        var idsInfo = ids.Select(id => new
        {
            OrginalId = id,
            TmpId = Guid.NewGuid().ToString()
        }).ToList();
        // Chunks of 20 match the limit of 20 requests in one Graph JSON batch.
        var chunks = idsInfo.Buffer(20);
        foreach (var chunk in chunks)
        {
            var idsInBatch = chunk.ToList();
            var batchRequests = idsInBatch.Select(idMap =>
            {
                var uri = GetMetadataURI(msUserId, idMap.OrginalId);
                // Requests in a batch are independent, so one missing item does not affect the
                // others in the same chunk.
                var request = new BatchRequest(idMap.TmpId, uri.AbsoluteUri, null);
                return request;
            }).ToList();

            var batchResponses = await GraphProvider.BatchGet<T>(batchRequests, cancellationToken);
            foreach (var response in batchResponses)
                switch (response.Status)
                {
                    // Items that are not found are skipped without a log. Other failures are
                    // logged by their request id and also skipped, so the result can be shorter
                    // than the list of ids.
                    case BatchResponseStatus.NotFound:
                        continue;
                    case BatchResponseStatus.Other:
                        Logger.WarningWithSource("Can't get metadata for object '{Object}'", nameof(MetadataProvider<T>), nameof(GetMetadataAsync),
                            response.Id);
                        break;
                    default:
                        items.Add(response.Value);
                        break;
                }
        }

        return items;
    }

    public async Task<List<T>> GetMetadataAsync(IList<ProtectedObjectVersionListRecord> includeInRestoreItems,
        Entity? entryPoint, Entity? currentCalendar, User destinationAccount, string sourceAccount,
        CancellationToken cancellationToken)
    {
        // An empty restore list returns before any Graph call is made.
        if (!includeInRestoreItems.Any()) return new List<T>();

        // The entry point takes precedence over the calendar. With either one, the whole container
        // is listed and the specific ids are not used.
        var folderId = entryPoint?.Id ?? currentCalendar?.Id;
        if (folderId != null)
            return await GetMetadataInContainerAsync(destinationAccount.Id, folderId, Configuration.Retries);

        // NewExternalSourceId is used when it is set; otherwise ExternalSourceId is used.
        var ids = includeInRestoreItems.Select(s => s.NewExternalSourceId ?? s.ExternalSourceId).ToList();
        // If a source account is given and differs from the destination's mail address, no lookup
        // is done and an empty list is returned.
        if (!string.IsNullOrEmpty(sourceAccount) && destinationAccount.Mail != sourceAccount) return new List<T>();

        return await GetMetadataAsync(destinationAccount.Id, ids, cancellationToken);
    }
}
