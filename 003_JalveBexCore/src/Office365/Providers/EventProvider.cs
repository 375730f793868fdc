using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using Microsoft.Graph;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// Events of a user's calendars through Microsoft Graph: the events of a calendar and their changes,
/// the occurrences of a series, and the writes of a restore. The Graph provider is the caller's and
/// is not disposed here; the synchronization token of the last read of changes is the only state
/// kept between calls.
/// </summary>
public class EventProvider : ExchangeProvider<Event>, IEventProvider
{
    public delegate EventProvider Factory(ILogger logger, IMSGraphProvider graphProvider, TransferTimeHandler transferTimeHandler,
        Configuration configuration, Dictionary<AdditionalProperties, dynamic> additionalProperties);

    /// <summary>
    /// The calendar an event stands in.
    /// </summary>
    public sealed record CalendarIdMap(string EventId, string CalendarId);

    /// <summary>
    /// The occurrences of a series that has no end date are read this far from its start.
    /// </summary>
    private static readonly TimeSpan OccurrencesWithoutEnd = TimeSpan.FromDays(5 * 365);

    private readonly IMSGraphProvider _graphProvider;
    private readonly TransferTimeHandler _transferTimeHandler;
    private readonly Configuration _configuration;
    private readonly Dictionary<AdditionalProperties, dynamic> _additionalProperties;

    public EventProvider(ILogger logger, IMSGraphProvider graphProvider, TransferTimeHandler transferTimeHandler, Configuration configuration,
        Dictionary<AdditionalProperties, dynamic> additionalProperties) : base(logger)
    {
        _graphProvider = graphProvider;
        _transferTimeHandler = transferTimeHandler;
        _configuration = configuration;
        _additionalProperties = additionalProperties;
    }

    /// <summary>
    /// The delta state after the last <see cref="GetIncrementalChangesAsync"/>.
    /// </summary>
    public SynchronizationToken SynchronizationToken { get; private set; } = new();

    /// <summary>
    /// Creates the event the additional data holds under "event" (else one with displayName as its
    /// subject) in the calendar.
    /// </summary>
    public async Task<Event> CreateAsync(string userId, string parentFolderId, string displayName,
        IDictionary<string, object> additionalData = null, CancellationToken token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

        var @event = additionalData != null && additionalData.TryGetValue("event", out var value) && value is Event given
            ? given
            : new Event { Subject = displayName };
        return await _graphProvider.GraphClient.Users[userId].Calendars[parentFolderId].Events.Request().AddAsync(@event, token);
    }

    public async Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        entityId.ThrowIfNullOrWhiteSpace(nameof(entityId));

        await _graphProvider.GraphClient.Users[userId].Events[entityId].Request().DeleteAsync(token ?? CancellationToken.None);
    }

    public async IAsyncEnumerable<Event> GetChildrenAsync(string userId, string parentFolderId,
        IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

        var page = await _graphProvider.GraphClient.Users[userId].Calendars[parentFolderId].Events.Request()
            .GetAsync(token ?? CancellationToken.None);
        while (page != null)
        {
            foreach (var @event in page)
            {
                yield return @event;
            }

            page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);
        }
    }

    public async Task<Event> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        entityId.ThrowIfNullOrWhiteSpace(nameof(entityId));

        return await _graphProvider.GraphClient.Users[userId].Events[entityId].Request().GetAsync(token ?? CancellationToken.None);
    }

    /// <summary>
    /// The events of the calendar that changed since the token (all of them without one): single
    /// events and series masters; a removed event comes with "@removed" in its additional data. The
    /// token of the last page is kept in <see cref="SynchronizationToken"/>.
    /// </summary>
    public async IAsyncEnumerable<Event> GetIncrementalChangesAsync(string userId, string parentFolderId,
        Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

        Logger.Debug("Method: {@MethodName}, user {@UserId}, calendar {@CalendarId}", nameof(GetIncrementalChangesAsync), userId, parentFolderId);

        SynchronizationToken = synchronizationToken ?? new SynchronizationToken();
        var page = await DeltaPageAsync(userId, parentFolderId, synchronizationToken, token ?? CancellationToken.None);
        while (page != null)
        {
            foreach (var @event in page)
            {
                yield return @event;
            }

            if (SynchronizationTokenHelper.TrySetToken(page, out var pageToken))
            {
                SynchronizationToken = pageToken;
            }

            page = page.NextPageRequest == null ? null : await Timed(() => page.NextPageRequest.GetAsync(token ?? CancellationToken.None));
        }
    }

    /// <summary>
    /// The user's default calendar.
    /// </summary>
    public async Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));

        return (await _graphProvider.GraphClient.Users[userId].Calendar.Request().GetAsync(token ?? CancellationToken.None)).Id;
    }

    /// <summary>
    /// Without a token everything is new; with one, whether the calendar's changes since it hold
    /// anything.
    /// </summary>
    public async Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null)
    {
        if (synchronizationToken is not { IsSet: true })
        {
            return true;
        }

        var page = await DeltaPageAsync(userId, parentFolderId, synchronizationToken, CancellationToken.None);
        return page.Any() || page.NextPageRequest != null;
    }

    public async Task<Attachment> CreateAttachmentAsync(string userId, string eventId, Attachment attachment, CancellationToken? token = null)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        eventId.ThrowIfNullOrWhiteSpace(nameof(eventId));

        return await Timed(() => _graphProvider.GraphClient.Users[userId].Events[eventId].Attachments.Request()
            .AddAsync(attachment, token ?? CancellationToken.None));
    }

    /// <summary>
    /// Writes the event over the one of the id.
    /// </summary>
    public async Task<Event> UpdateEventAsync(string userId, string parentFolderId, string eventId, Event @event, CancellationToken token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        eventId.ThrowIfNullOrWhiteSpace(nameof(eventId));

        return await _graphProvider.GraphClient.Users[userId].Events[eventId].Request().UpdateAsync(@event, token);
    }

    /// <summary>
    /// Tags the event with the id of the event it was restored from, in the open extension made by
    /// <see cref="ExchangeProvider{TType}.CreateAdditionalExtension"/>.
    /// </summary>
    public async Task SetAdditionalDataAsync(string msUserId, string objectId, string orginalObjectId)
    {
        await _graphProvider.GraphClient.Users[msUserId].Events[objectId].Extensions.Request()
            .AddAsync(CreateAdditionalExtension(orginalObjectId));
    }

    /// <summary>
    /// Removes the attachments of an event whose restore failed.
    /// </summary>
    public async Task CleanupAsync(string userId, string parentFolderId, Event @event)
    {
        var attachments = await _graphProvider.GraphClient.Users[userId].Events[@event.Id].Attachments.Request().GetAsync();
        foreach (var attachment in attachments)
        {
            await _graphProvider.GraphClient.Users[userId].Events[@event.Id].Attachments[attachment.Id].Request().DeleteAsync();
        }
    }

    /// <summary>
    /// The calendar (Bkpdir) of each event id found (Bkpfile).
    /// </summary>
    public async Task<List<(string Bkpdir, string Bkpfile)>> GetParentBatchAsync(string userId, List<string> ids)
    {
        var maps = await GetCalendarIdMapsFromEventsAsync(userId, ids.Select(id => new Event { Id = id }).ToList(), CancellationToken.None);
        return maps.Select(map => (map.CalendarId, map.EventId)).ToList();
    }

    /// <summary>
    /// The occurrences of the series within its range (a range without end is read for five years).
    /// </summary>
    public async Task<List<Event>> GetEventOccurrencesAsync(string userId, string seriesMasterId)
    {
        var master = await GetEntityAsync(userId, seriesMasterId);
        var range = master.Recurrence?.Range;
        var start = range?.StartDate is { } startDate
            ? new DateTimeOffset(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0, TimeSpan.Zero)
            : master.Start.ToDateTimeOffset();
        var end = range?.EndDate is { } endDate && range.Type == RecurrenceRangeType.EndDate
            ? new DateTimeOffset(endDate.Year, endDate.Month, endDate.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1)
            : start.Add(OccurrencesWithoutEnd);

        var options = new List<Option>
        {
            new QueryOption("startDateTime", start.ToString("o")),
            new QueryOption("endDateTime", end.ToString("o"))
        };
        var occurrences = new List<Event>();
        var page = await Timed(() => _graphProvider.GraphClient.Users[userId].Events[seriesMasterId].Instances.Request(options).GetAsync());
        while (page != null)
        {
            occurrences.AddRange(page);
            page = page.NextPageRequest == null ? null : await Timed(() => page.NextPageRequest.GetAsync());
        }

        return occurrences;
    }

    /// <summary>
    /// The calendar of each event, read in batches; an event that is not found is left out.
    /// </summary>
    public async Task<List<CalendarIdMap>> GetCalendarIdMapsFromEventsAsync(string userId, List<Event> events, CancellationToken cancellationToken)
    {
        var maps = new List<CalendarIdMap>();
        foreach (var chunk in events.Chunk(20))
        {
            var requests = chunk.Select(@event => new BatchRequest(@event.Id,
                _graphProvider.GraphClient.Users[userId].Events[@event.Id].Request().Select("id").Expand("calendar($select=id)")
                    .GetHttpRequestMessage().RequestUri!.AbsoluteUri)).ToList();
            foreach (var response in await _graphProvider.BatchGet<Event>(requests, cancellationToken))
            {
                if (response.Status == BatchResponseStatus.Success && response.Value?.Calendar != null)
                {
                    maps.Add(new CalendarIdMap(response.Id, response.Value.Calendar.Id));
                }
            }
        }

        return maps;
    }

    public void Dispose()
    {
    }

    private Task<IEventDeltaCollectionPage> DeltaPageAsync(string userId, string calendarId, SynchronizationToken synchronizationToken,
        CancellationToken token)
    {
        var options = new List<Option>();
        var tokenOption = GetQueryOption(synchronizationToken);
        if (tokenOption != null)
        {
            options.Add(tokenOption);
        }

        return Timed(() => _graphProvider.GraphClient.Users[userId].Calendars[calendarId].Events.Delta().Request(options).GetAsync(token));
    }

    /// <summary>
    /// A call to Graph, counted in the task's transfer time.
    /// </summary>
    private async Task<T> Timed<T>(Func<Task<T>> call)
    {
        try
        {
            _transferTimeHandler.Start();
            return await call();
        }
        finally
        {
            _transferTimeHandler.Stop();
        }
    }
}
