// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: calendars (the folders of class IPF.Appointment), the calendar group that holds them, and their events (the
// same mailbox EWS serves): list, get, create, update, delete, delta (single events and series masters, from the
// mailbox's change log), the occurrences of a series (its recurrence expanded: daily, weekly, absoluteMonthly; end
// date, numbered or no end), attachments, open extensions. $expand of "calendar(...)" and "extensions(...)" and
// $count are served; an event's other properties are kept as they were given.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using M365.Store;
using static M365.Endpoints.GraphMailEndpoints;

namespace M365.Endpoints;

/// <summary>
/// Routes for calendars, the mailbox's one calendar group, events, occurrences, attachments and
/// open extensions, each run through WithMailbox on the mailbox of the path's user. Events are kept
/// as their Graph JSON in MailItem.Graph, with subject and body also copied onto the item.
/// Occurrences are worked out from a master's recurrence on each read, not stored.
/// </summary>
public static class GraphCalendarEndpoints
{
    /// <summary>Properties of an event the service sets; what a create or an update carries of them is left out.</summary>
    private static readonly string[] ReadOnly =
    [
        "id", "type", "seriesMasterId", "createdDateTime", "lastModifiedDateTime", "changeKey", "hasAttachments", "iCalUId",
        "webLink", "calendar", "extensions", "attachments", "instances", "originalStart", "occurrenceId", "@odata.etag",
        "@odata.context", "@odata.type", "additionalData",
    ];

    public static void MapGraphCalendars(this GraphRouter graph)
    {
        graph.Get("users/{user}/calendars", r => WithMailbox(r, m =>
            r.Json(r.Page(Calendars(m).Select(c => Calendar(m, c)).ToList(), $"users('{r["user"]}')/calendars"))));

        graph.Post("users/{user}/calendars", async r =>
        {
            var body = await r.BodyAsync();
            var name = (string)body["name"] ?? throw new GraphException(400, "ErrorInvalidRequest", "name is required.");
            await WithMailbox(r, m =>
            {
                // Only the body's name is taken; a color given on create is dropped here, while
                // Graph sets it on the new calendar.
                var folder = m.CreateFolder(m.WellKnown["Calendar"], name, "IPF.Appointment");
                return r.Json(Calendar(m, folder), 201);
            });
        });

        graph.Get("users/{user}/calendar", r => WithMailbox(r, m => r.Json(r.Select(Calendar(m, m.Folders[m.WellKnown["Calendar"]])))));
        graph.Get("users/{user}/calendars/{calendar}", r => WithMailbox(r, m => r.Json(r.Select(Calendar(m, CalendarOf(m, r["calendar"]))))));
        graph.Delete("users/{user}/calendars/{calendar}", r => WithMailbox(r, m =>
        {
            m.DeleteFolder(CalendarOf(m, r["calendar"]));
            return r.NoContent();
        }));

        graph.Get("users/{user}/calendarGroups", r => WithMailbox(r, m =>
            r.Json(r.Page([Group(m)], $"users('{r["user"]}')/calendarGroups"))));
        graph.Get("users/{user}/calendarGroups/{group}", r => WithMailbox(r, m => r.Json(r.Select(GroupOf(m, r["group"])))));
        graph.Get("users/{user}/calendarGroups/{group}/calendars", r => WithMailbox(r, m =>
        {
            GroupOf(m, r["group"]);
            return r.Json(r.Page(Calendars(m).Select(c => Calendar(m, c)).ToList(), $"users('{r["user"]}')/calendarGroups('{r["group"]}')/calendars"));
        }));

        graph.Get("users/{user}/calendars/{calendar}/events", r => WithMailbox(r, m =>
        {
            var calendar = CalendarOf(m, r["calendar"]);
            var events = m.ItemsIn(calendar.Id).Where(i => i.Kind == ItemKind.Event).OrderBy(i => i.CreatedSeq).Select(i => Event(r, m, i)).ToList();
            var page = r.Page(events, $"users('{r["user"]}')/calendars('{r["calendar"]}')/events");
            if (string.Equals(r.Query("count"), "true", StringComparison.OrdinalIgnoreCase))
            {
                page["@odata.count"] = events.Count;
            }

            return r.Json(page);
        }));

        graph.Post("users/{user}/calendars/{calendar}/events", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var calendar = CalendarOf(m, r["calendar"]);
                var item = m.AddItem(calendar.Id, ItemKind.Event, i => i.Graph = new JsonObject());
                Write(item, body);
                return r.Json(Event(r, m, item), 201);
            });
        });

        graph.Get("users/{user}/calendars/{calendar}/events/delta", r => WithMailbox(r, m => Delta(r, m, CalendarOf(m, r["calendar"]))));

        graph.Get("users/{user}/events/{event}", r => WithMailbox(r, m =>
        {
            var item = m.Item(r["event"]);
            if (item is { Kind: ItemKind.Event })
            {
                return r.Json(r.Select(Event(r, m, item)));
            }

            var occurrence = AllOccurrences(r, m).FirstOrDefault(o => (string)o["id"] == r["event"]);
            return occurrence != null ? r.Json(r.Select(occurrence)) : throw NotFound();
        }));

        graph.Patch("users/{user}/events/{event}", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var item = EventOf(m, r["event"]);
                Write(item, body);
                m.Touch(item);
                return r.Json(Event(r, m, item));
            });
        });

        graph.Delete("users/{user}/events/{event}", r => WithMailbox(r, m =>
        {
            m.DeleteItem(EventOf(m, r["event"]));
            return r.NoContent();
        }));

        graph.Get("users/{user}/events/{event}/instances", r => WithMailbox(r, m =>
        {
            var item = EventOf(m, r["event"]);
            var from = Time(r.Query("startDateTime")) ?? throw new GraphException(400, "ErrorInvalidParameter", "startDateTime is required.");
            var to = Time(r.Query("endDateTime")) ?? throw new GraphException(400, "ErrorInvalidParameter", "endDateTime is required.");
            var occurrences = Occurrences(r, m, item).Where(o => Start(o) < to && End(o) > from).ToList();
            return r.Json(r.Page(occurrences, "Collection(event)", defaultPageSize: 10));
        }));

        graph.Get("users/{user}/events/{event}/attachments", r => WithMailbox(r, m =>
        {
            var item = EventOf(m, r["event"]);
            return r.Json(r.Page(item.Attachments.Select(a => Attachment(a, includeContent: true)).ToList(), $"users('{r["user"]}')/events('{r["event"]}')/attachments"));
        }));

        graph.Post("users/{user}/events/{event}/attachments", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var item = EventOf(m, r["event"]);
                var attachment = new AttachmentEntry
                {
                    Id = $"{item.Id}:{Guid.NewGuid():N}",
                    Name = (string)body["name"],
                    ContentType = (string)body["contentType"] ?? "application/octet-stream",
                    ContentId = (string)body["contentId"],
                    IsInline = (bool?)body["isInline"] ?? false,
                    Content = Convert.FromBase64String((string)body["contentBytes"] ?? string.Empty),
                    Modified = DateTimeOffset.UtcNow,
                };
                item.Attachments.Add(attachment);
                m.Touch(item);
                return r.Json(Attachment(attachment, includeContent: false), 201);
            });
        });

        graph.Delete("users/{user}/events/{event}/attachments/{attachment}", r => WithMailbox(r, m =>
        {
            var item = EventOf(m, r["event"]);
            // An attachment id that matches nothing still gives 204 here; Graph answers a missing
            // attachment with 404.
            item.Attachments.RemoveAll(a => (string)Attachment(a, false)["id"] == r["attachment"]);
            m.Touch(item);
            return r.NoContent();
        }));

        graph.Post("users/{user}/events/{event}/extensions", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var item = EventOf(m, r["event"]);
                var name = (string)body["extensionName"] ?? throw new GraphException(400, "ErrorInvalidRequest", "extensionName is required.");
                body["@odata.type"] = "#microsoft.graph.openTypeExtension";
                body["id"] = "Microsoft.OutlookServices.OpenTypeExtension." + name;
                var extensions = item.Graph["extensions"] as JsonArray ?? new JsonArray();
                extensions.Add(body.DeepClone());
                item.Graph["extensions"] = extensions;
                return r.Json(body, 201);
            });
        });
    }

    private static IEnumerable<MailFolder> Calendars(Mailbox m) =>
        m.Folders.Values.Where(f => f.FolderClass == "IPF.Appointment" && !f.IsArchive).OrderBy(f => f.CreatedSeq);

    private static MailFolder CalendarOf(Mailbox m, string id) =>
        Calendars(m).FirstOrDefault(f => f.Id == Ids.FromGraph(id)) ?? throw NotFound();

    private static MailItem EventOf(Mailbox m, string id) =>
        m.Item(id) is { Kind: ItemKind.Event } item ? item : throw NotFound();

    private static GraphException NotFound() => new(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    /// <summary>
    /// color, hexColor and the three can* flags are fixed values in this stub, whereas Graph
    /// reports the calendar's own color and the caller's rights on it.
    /// </summary>
    private static JsonObject Calendar(Mailbox m, MailFolder folder) => new()
    {
        ["id"] = Ids.ToGraph(folder.Id),
        ["name"] = folder.DisplayName,
        ["color"] = "auto",
        ["hexColor"] = string.Empty,
        ["isDefaultCalendar"] = folder.WellKnownName == "Calendar",
        ["changeKey"] = Convert.ToBase64String(Encoding.UTF8.GetBytes($"CQAAAB{folder.ChangedSeq:D8}")).TrimEnd('='),
        ["canShare"] = true,
        ["canViewPrivateItems"] = true,
        ["canEdit"] = true,
        ["owner"] = new JsonObject { ["name"] = m.Owner.DisplayName, ["address"] = m.Owner.Mail },
    };

    /// <summary>The one calendar group of a mailbox, which holds all its calendars.</summary>
    private static JsonObject Group(Mailbox m) => new()
    {
        ["id"] = Ids.ToGraph(Ids.Exchange($"{m.Owner.Id}/calendarGroup")),
        ["name"] = "My Calendars",
        ["classId"] = Ids.Guid($"{m.Owner.Id}/calendarGroup").ToString(),
        ["changeKey"] = "CQAAAA",
    };

    private static JsonObject GroupOf(Mailbox m, string id) =>
        (string)Group(m)["id"] == Ids.ToGraph(id) ? Group(m) : throw NotFound();

    /// <summary>The event in Graph's shape; a series master is known by its recurrence.</summary>
    private static JsonObject Event(GraphRequest r, Mailbox m, MailItem item)
    {
        var e = item.Graph?.DeepClone().AsObject() ?? new JsonObject();
        var extensions = e["extensions"] as JsonArray;
        e.Remove("extensions");
        e["@odata.etag"] = $"W/\"{ChangeKey(item)}\"";
        e["id"] = Ids.ToGraph(item.Id);
        e["createdDateTime"] = GraphEndpoints.Date(item.Created);
        e["lastModifiedDateTime"] = GraphEndpoints.Date(item.Modified);
        e["changeKey"] = ChangeKey(item);
        e["subject"] = item.Subject;
        e["body"] = new JsonObject { ["contentType"] = item.BodyType == "HTML" ? "html" : "text", ["content"] = item.Body };
        e["hasAttachments"] = item.HasAttachments;
        e["type"] = e["recurrence"] is JsonObject ? "seriesMaster" : "singleInstance";
        e["seriesMasterId"] = null;
        e["isAllDay"] ??= false;
        e["isCancelled"] ??= false;
        e["importance"] ??= "normal";
        e["showAs"] ??= "busy";
        e["responseRequested"] ??= true;
        e["attendees"] ??= new JsonArray();
        e["organizer"] ??= new Recipient(m.Owner.DisplayName, m.Owner.Mail).ToGraph();
        e["location"] ??= new JsonObject { ["displayName"] = string.Empty };
        e["locations"] ??= new JsonArray();
        e["iCalUId"] = Ids.Guid(item.Id).ToString("N");
        var expand = r.Query("expand") ?? string.Empty;
        if (expand.Contains("calendar", StringComparison.OrdinalIgnoreCase))
        {
            e["calendar"] = new JsonObject { ["id"] = Ids.ToGraph(item.FolderId), ["name"] = m.Folders[item.FolderId].DisplayName };
        }

        if (expand.Contains("extensions", StringComparison.OrdinalIgnoreCase))
        {
            e["extensions"] = extensions?.DeepClone() ?? new JsonArray();
        }

        return e;
    }

    /// <summary>Writes what a create or an update carries; an attendee without an address is left out.</summary>
    private static void Write(MailItem item, JsonObject body)
    {
        foreach (var (name, value) in body)
        {
            if (ReadOnly.Contains(name) || name.StartsWith('@'))
            {
                continue;
            }

            item.Graph[name] = value?.DeepClone();
        }

        if (item.Graph["attendees"] is JsonArray attendees)
        {
            item.Graph["attendees"] = new JsonArray(attendees
                .Where(a => !string.IsNullOrEmpty((string)a?["emailAddress"]?["address"]))
                .Select(a => a!.DeepClone()).ToArray());
        }

        item.Subject = (string)item.Graph["subject"] ?? string.Empty;
        item.Body = (string)item.Graph["body"]?["content"] ?? string.Empty;
        item.BodyType = string.Equals((string)item.Graph["body"]?["contentType"], "text", StringComparison.OrdinalIgnoreCase) ? "Text" : "HTML";
    }

    /// <summary>Single events and series masters of the calendar, then only what changed after the delta token.</summary>
    private static Task Delta(GraphRequest r, Mailbox m, MailFolder calendar)
    {
        var token = r.Query("deltatoken") ?? r.Query("skiptoken");
        long since;
        try
        {
            since = string.IsNullOrEmpty(token) ? 0 : m.ReadSyncState(Encoding.UTF8.GetString(Convert.FromBase64String(token)), "graph-events", calendar.Id);
        }
        catch (Exception e) when (e is StoreException or FormatException)
        {
            throw new GraphException(410, "SyncStateNotFound", "The sync state generation is not valid.");
        }

        // Every change goes out in this one response with a deltaLink and never a nextLink, unlike
        // Graph, which splits a large delta into pages a client follows by nextLink.
        var changes = m.ItemChanges(calendar.Id, since)
            .Where(c => c.Item == null || c.Item.Kind == ItemKind.Event)
            .Select(c => c.Item != null
                ? Event(r, m, c.Item)
                : new JsonObject { ["@odata.type"] = "#microsoft.graph.event", ["id"] = Ids.ToGraph(c.Id), ["@removed"] = new JsonObject { ["reason"] = "deleted" } })
            .ToList();
        var state = Convert.ToBase64String(Encoding.UTF8.GetBytes(m.SyncState("graph-events", calendar.Id, m.Seq)));
        return r.Json(new JsonObject
        {
            ["@odata.context"] = $"{r.BaseUrl}/$metadata#Collection(event)",
            ["value"] = new JsonArray(changes.Select(c => (JsonNode)c).ToArray()),
            ["@odata.deltaLink"] = $"{r.BaseUrl}/users/{Uri.EscapeDataString(r["user"])}/calendars/{Uri.EscapeDataString(r["calendar"])}/events/delta?$deltatoken={Uri.EscapeDataString(state)}",
        });
    }

    private static IEnumerable<JsonObject> AllOccurrences(GraphRequest r, Mailbox m) =>
        m.Items.Values.Where(i => i.Kind == ItemKind.Event).SelectMany(i => Occurrences(r, m, i));

    /// <summary>The occurrences of a series master: its start and end moved to each day its recurrence gives.</summary>
    private static IEnumerable<JsonObject> Occurrences(GraphRequest r, Mailbox m, MailItem master)
    {
        if (master.Graph?["recurrence"] is not JsonObject recurrence)
        {
            yield break;
        }

        var start = DateTime.Parse((string)master.Graph["start"]!["dateTime"]!, CultureInfo.InvariantCulture);
        var length = DateTime.Parse((string)master.Graph["end"]!["dateTime"]!, CultureInfo.InvariantCulture) - start;
        var pattern = recurrence["pattern"]!;
        var range = recurrence["range"]!;
        var interval = Math.Max((int?)pattern["interval"] ?? 1, 1);
        var days = (pattern["daysOfWeek"] as JsonArray ?? new JsonArray()).Select(d => Enum.Parse<DayOfWeek>((string)d!, true)).ToHashSet();
        var first = DateTime.Parse((string)range["startDate"] ?? start.ToString("yyyy-MM-dd"), CultureInfo.InvariantCulture);
        // A numbered series or one with no end is expanded at most five years past its range start
        // in this stub; Graph has no such cap.
        var last = (string)range["type"] == "endDate" ? DateTime.Parse((string)range["endDate"]!, CultureInfo.InvariantCulture) : first.AddYears(5);
        var count = (string)range["type"] == "numbered" ? (int?)range["numberOfOccurrences"] ?? 1 : int.MaxValue;
        var masterJson = Event(r, m, master);
        var n = 0;
        for (var day = first; day <= last && n < count; day = day.AddDays(1))
        {
            // Only these three pattern types expand; a relativeMonthly, absoluteYearly or
            // relativeYearly series gives no occurrences here, though Graph expands those too.
            var matches = (string)pattern["type"] switch
            {
                "daily" => (day - first).Days % interval == 0,
                "weekly" => days.Contains(day.DayOfWeek) && ((day - first).Days / 7) % interval == 0,
                "absoluteMonthly" => day.Day == ((int?)pattern["dayOfMonth"] ?? first.Day) && (day.Month - first.Month + 12 * (day.Year - first.Year)) % interval == 0,
                _ => false,
            };
            if (!matches)
            {
                continue;
            }

            n++;
            var occurrenceStart = day.Date + start.TimeOfDay;
            var occurrence = masterJson.DeepClone().AsObject();
            occurrence.Remove("recurrence");
            occurrence["id"] = Ids.ToGraph(Ids.Exchange($"{master.Id}/occurrence/{day:yyyyMMdd}"));
            occurrence["type"] = "occurrence";
            occurrence["seriesMasterId"] = masterJson["id"]!.DeepClone();
            occurrence["hasAttachments"] = false;
            occurrence["start"] = new JsonObject { ["dateTime"] = occurrenceStart.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = master.Graph["start"]!["timeZone"]!.DeepClone() };
            occurrence["end"] = new JsonObject { ["dateTime"] = (occurrenceStart + length).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = master.Graph["end"]!["timeZone"]!.DeepClone() };
            yield return occurrence;
        }
    }

    private static DateTime Start(JsonObject e) => DateTime.Parse((string)e["start"]!["dateTime"]!, CultureInfo.InvariantCulture);

    private static DateTime End(JsonObject e) => DateTime.Parse((string)e["end"]!["dateTime"]!, CultureInfo.InvariantCulture);

    private static DateTime? Time(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time) ? time.UtcDateTime : null;
}
