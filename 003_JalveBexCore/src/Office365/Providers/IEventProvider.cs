/*
 * Calendar event access for a user: creates attachments, updates events, stamps original ids,
 * resolves parents in batches, cleans up, reads series occurrences and maps calendar ids. The
 * static using brings EventProvider members, such as CalendarIdMap, into scope unqualified.
 */
using static JalveBex.Core.Office365.Providers.EventProvider;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

public interface IEventProvider : IProviderBase<Event>, IDisposable
{
    /// <summary>
    /// The token is nullable; null means no cancellation.
    /// </summary>
    Task<Attachment> CreateAttachmentAsync(string userId, string eventId, Attachment attachment,
        CancellationToken? token = null);
    /// <summary>
    /// The update takes the parent folder and event id apart from the Event body.
    /// </summary>
    Task<Event> UpdateEventAsync(string userId, string parentFolderId, string eventId, Event @event, CancellationToken token = default);
    Task SetAdditionalDataAsync(string msUserId, string objectId, string orginalObjectId);
    /// <summary>
    /// Each tuple pairs two strings for a requested id: its calendar (Bkpdir) and the event (Bkpfile).
    /// </summary>
    Task<List<(string Bkpdir, string Bkpfile)>> GetParentBatchAsync(string userId, List<string> ids);
    /// <summary>
    /// Takes the parent folder and the event itself rather than an event id.
    /// </summary>
    Task CleanupAsync(string userId, string parentFolderId, Event @event);
    /// <summary>
    /// Returns the occurrences of a series, looked up through the series master id.
    /// </summary>
    Task<List<Event>> GetEventOccurrencesAsync(string userId, string seriesMasterId);
    /// <summary>
    /// Builds CalendarIdMap entries from events the caller already holds.
    /// </summary>
    Task<List<CalendarIdMap>> GetCalendarIdMapsFromEventsAsync(string userId, List<Event> events, CancellationToken cancellationToken);
}
