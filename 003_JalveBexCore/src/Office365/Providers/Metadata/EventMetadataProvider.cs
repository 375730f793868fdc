/*
 * Adapts MetadataProvider to Graph calendar events: it supplies the calendar listing, the event
 * count and a request URI for each event.
 */
namespace JalveBex.Core.Office365.Providers.Metadata;

using Microsoft.Graph;
using DTO;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

public class EventMetadataProvider : MetadataProvider<Event>
{
    public EventMetadataProvider(ILogger logger, Configuration configuration, IMSGraphProvider graphProvider) : base(
        logger, configuration, graphProvider)
    {
    }

    protected override async Task<ICollectionPage<Event>> GetMetadataInContainerCollectionPageAsync(string msUserId,
        string folderId)
    {
        // Unlike contacts and messages, no $select is applied here, so events come with their
        // default fields, plus the filtered extension and the calendar's id and name. A page holds
        // up to 999 events.
        var currentFolderEvents = await GraphProvider.GraphClient.Users[msUserId].Calendars[folderId].Events
            .Request()
            .Expand("Extensions($filter=Id eq 'JalveBex'),calendar($select=id,name)")
            .Top(999)
            .GetAsync();

        return currentFolderEvents;
    }

    protected override async Task<long> GetMetadataInContainerCountAsync(string msUserId, string folderId)
    {
        var ev = GraphProvider.GraphClient.Users[msUserId].Calendars[folderId].Events.Request().Top(1);
        ev.QueryOptions.Add(new QueryOption("$count", "true"));
        var res = await ev.GetAsync();
        if (!res.AdditionalData.TryGetValue("@odata.count", out var count))
        {
            // Returning 0 makes the base loop skip the count check, so it does a single pass.
            Logger.Warning("Can't get count of metadata items");
            return 0;
        }

        return ((System.Text.Json.JsonElement) count).GetInt64();
    }

    protected override Uri GetMetadataURI(string msUserId, string entityId)
    {
        // A single-event request selects only the id and the last-modified time. It expands the
        // same extension and calendar as the listing.
        return GraphProvider.GraphClient.Users[msUserId].Events[entityId].Request()
            .Select(s => new { s.Id, s.LastModifiedDateTime })
            .Expand("Extensions($filter=Id eq 'JalveBex'),calendar($select=id,name)").GetHttpRequestMessage().RequestUri ??
               throw new InvalidOperationException("Can't get request url");
    }
}
