/*
 * Manages a user's Outlook calendars through the Microsoft Graph client exposed by the injected
 * graph provider: it creates, deletes, fetches and lists them. CreateAsync looks up optional
 * metadata keyed by the new calendar's display name to set its colour and to place it in a
 * calendar group, finding or creating a group by name when Graph rejects the supplied group id.
 * The two listing methods stream calendars as async enumerables and request following pages
 * lazily, as the caller keeps enumerating. GetRootIdAsync and HasChangesAsync answer with an empty
 * id and an "any calendar exists" check, and Dispose does nothing.
 */
using System.Net;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Providers;
public class CalendarProvider : ExchangeProvider<Microsoft.Graph.Event>, ICalendarProvider
{
    /// <summary>
    /// Delegate with the same parameters as the constructor, so a provider can be built from a
    /// logger and graph provider.
    /// </summary>
    public delegate ICalendarProvider Factory(ILogger logger, IMSGraphProvider graphProvider);
    
    public CalendarProvider(ILogger logger, IMSGraphProvider graphProvider) : base(logger)
    {
        _graphProvider = graphProvider;
        // Each provider instance creates its own token object at construction, exposed read-only
        // below.
        SynchronizationToken = new SynchronizationToken();
    }
    
    public SynchronizationToken SynchronizationToken { get; }

    public async Task<Microsoft.Graph.Calendar> CreateAsync(string userId, string parentFolderId, string displayName, IDictionary<string, object>? additionalData = default, CancellationToken token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));
        
        Logger.Debug("Method: {@MethodName}", nameof(CreateAsync));
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(userId), userId);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(parentFolderId), string.Empty);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(additionalData), additionalData);

        // Built before any metadata is read; both return paths send this same object to Graph.
        Microsoft.Graph.Calendar? calendar = new Microsoft.Graph.Calendar { Name = displayName };
        
        // Metadata is looked up under the display name itself, so for a calendar named "Team" the
        // entry must be additionalData["Team"].
        if (additionalData != null && additionalData.ContainsKey(displayName)) {
            // Round-tripping through JSON turns whatever object the entry holds into a plain
            // string-keyed dictionary that the lookups below can read.
            var json = JsonConvert.SerializeObject(additionalData[displayName]);
            var metadata = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            if (metadata != null)
            {
                if (metadata.TryGetValue("hexColor", out var _hexColor)) {
                    calendar.HexColor = _hexColor?.ToString();
                }

                if (metadata.TryGetValue("color", out var _color) && _color != null)
                {
                    var value = _color.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Enum.Parse is case-sensitive and throws for a name that is not a
                        // CalendarColor member, which aborts the whole creation before any Graph
                        // call.
                        calendar.Color = (CalendarColor)Enum.Parse(typeof(CalendarColor), value);
                    }
                }
               
                if (metadata.TryGetValue("calendarGroup", out var _calendarGroup))
                {
                    // The group id is taken from the metadata first; it is only replaced when
                    // Graph reports it as bad or unknown.
                    var groupId = _calendarGroup.ToString();
                    var calendarGroupMissing = 0;
                    // Only BadRequest and NotFound set the flag; any other Graph error propagates
                    // out of CreateAsync.
                    try {
                        // Test that the GroupId provided as part of the metadata is valid, in case it always returns a BadRequest
                        var _ = await _graphProvider.GraphClient.Users[userId].CalendarGroups[groupId].Request().GetAsync(token);
                    } catch (ServiceException exception) when (exception.StatusCode == HttpStatusCode.BadRequest || exception.StatusCode == HttpStatusCode.NotFound) {
                        calendarGroupMissing = 1;
                    }
                    
                    // If the GroupId is missing, and we can determine a CalendarGroup Name from the metadata, then create or fetch the CalendarGroup.
                    if (calendarGroupMissing == 1 && metadata.ContainsKey("calendarGroupName"))
                    {
                        var calendarGroup = new Microsoft.Graph.CalendarGroup { Name = metadata["calendarGroupName"].ToString() };
                        // Only the first page of the user's groups is searched, and the name must
                        // match exactly, including case.
                        var existing_group = (await _graphProvider.GraphClient.Users[userId].CalendarGroups.Request().GetAsync(token)).FirstOrDefault(x => x.Name == calendarGroup.Name);
                        if (existing_group != null && !string.IsNullOrEmpty(existing_group.Id))
                        {
                            // Reusing an existing group with the same name avoids creating
                            // duplicate groups on repeated runs.
                            groupId = existing_group.Id;
                        }
                        else
                        {
                            var result = await _graphProvider.GraphClient.Users[userId].CalendarGroups.Request().AddAsync(calendarGroup);
                            groupId = result?.Id;
                        }
                    }
                    
                    // With a calendarGroup entry present, the calendar is always created inside
                    // that group and the method returns here.
                    return await _graphProvider.GraphClient.Users[userId].CalendarGroups[groupId].Calendars.Request().AddAsync(calendar);
                }
            }
        }
        
        // Reached when there is no metadata for this name or it has no calendarGroup key, so the
        // calendar goes into the user's default calendars collection.
        return await _graphProvider.GraphClient.Users[userId].Calendars.Request().AddAsync(calendar);
    }

    public async Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        entityId.ThrowIfNullOrWhiteSpace(nameof(entityId));

        // Deletes by calendar id directly under the user; parentFolderId is not consulted and a
        // null token becomes CancellationToken.None.
        await _graphProvider.GraphClient.Users[userId].Calendars[entityId].Request().DeleteAsync(token ?? CancellationToken.None);
    }

    public async IAsyncEnumerable<Microsoft.Graph.Calendar> GetChildrenAsync(
        string userId,
        string parentFolderId,
        IDictionary<string, object>? additionalData = default,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        Logger.Debug("Method: {@MethodName}", nameof(GetChildrenAsync));
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(userId), userId);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(parentFolderId), string.Empty);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(additionalData), additionalData);
            
        // Only the first page is fetched here; the loop below pulls the rest.
        var calendars = await _graphProvider.GraphClient.Users[userId].Calendars.Request().GetAsync(token ?? CancellationToken.None);

        // Yields every calendar on the current page, then follows NextPageRequest until Graph
        // returns no further page.
        while (true) {
            foreach (var element in calendars.CurrentPage.Cast<Microsoft.Graph.Calendar>()) {
                yield return element;
            }

            if (calendars.NextPageRequest == null) {
                break;
            }

            calendars = await calendars.NextPageRequest.GetAsync();
        }
    }
    
    public async Task<Microsoft.Graph.Calendar> GetEntityAsync(
        string userId,
        string entityId,
        IDictionary<string, object>? additionalData = default,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        Logger.Debug("Method: {@MethodName}", nameof(GetEntityAsync));
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(userId), userId);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(entityId), string.Empty);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(additionalData), additionalData);
        // Looks the calendar up by id in the user's calendars collection and returns it unchanged.
        var entity = await _graphProvider.GraphClient.Users[userId].Calendars[entityId].Request().GetAsync(token ?? CancellationToken.None);
        return entity;
    }
    
    public async IAsyncEnumerable<Microsoft.Graph.Calendar> GetIncrementalChangesAsync(string userId, string parentFolderId, Dictionary<string, object>? additionalData = default, SynchronizationToken? synchronizationToken = default, CancellationToken? token = default)
    {
        ArgumentNullException.ThrowIfNull(userId);
        // additionalData is required here, unlike the other methods, because it must carry the
        // owner's mail address.
        ArgumentNullException.ThrowIfNull(additionalData);

        string? userMail = null;

        if (additionalData.TryGetValue("userMail", out var value)) {
            // A non-string value yields null, so the check below throws just as it does when the
            // key is absent.
            userMail = value as string;
        }
        
        ArgumentNullException.ThrowIfNull(userMail);
        
        Logger.Debug("Method: {@MethodName}", nameof(GetIncrementalChangesAsync));
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(userId), userId);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(additionalData), additionalData);
        Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", nameof(synchronizationToken), token);
        
        // Asks Graph for pages of up to 100 calendars.
        var requestPage = _graphProvider.GraphClient.Users[userId].Calendars.Request().Top(100);
        var calendars = await requestPage.GetAsync(token ?? CancellationToken.None);

        while (true) {
            foreach (var element in calendars.CurrentPage.Cast<Microsoft.Graph.Calendar>())
            {
                // Keeps only calendars owned by userMail, using an exact case-sensitive
                // comparison; calendars without an owner are skipped.
                if (element.Owner?.Address == userMail)
                {
                    yield return element;
                }
            }
            
            var page = calendars.NextPageRequest;

            if (page == null) {
                break;
            }

            calendars = await page.GetAsync(token ?? CancellationToken.None);
        }
    }

#pragma warning disable 1998
    /// <summary>
    /// Warning 1998 is disabled because this async method awaits nothing; it always completes with
    /// an empty string.
    /// </summary>
    public async Task<string> GetRootIdAsync(string userId, IDictionary<string, object>? additionalData = default, CancellationToken? token = default)
    {
        return string.Empty;
    }
#pragma warning restore 1998

    public async Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken? synchronizationToken = default)
    {
        // Reads only the first page and returns true when the user has at least one calendar.
        return (await _graphProvider.GraphClient.Users[userId].Calendars.Request().GetAsync()).Any();
    }

    public void Dispose()
    {
        // Method intentionally left empty.
    }

    /// <summary>
    /// Set once in the constructor and used for every Graph request in this class.
    /// </summary>
    private readonly IMSGraphProvider _graphProvider;
}
