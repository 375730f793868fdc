/*
 * Converts a Microsoft Graph calendar event into iCalendar text holding that one event.
 * SerializeToIcalendarAsync fills an Ical.Net event from the source and hands attachments,
 * organizer, attendees, locations and recurrence to the private helpers. It then adds two extra
 * properties, serializes the calendar and swaps the library's product id for one built from the
 * organization. The body is used twice: cleaned of meta tags for the plain description, and raw
 * for the HTML alternate description. An unknown time zone id, attendee type or response throws
 * out of the call.
 */
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Io;
using AngleSharp.Text;
using Microsoft.Graph;
using Attachment = Ical.Net.DataTypes.Attachment;
using Attendee = Ical.Net.DataTypes.Attendee;
using Calendar = Ical.Net.Calendar;
using RecurrencePattern = Ical.Net.DataTypes.RecurrencePattern;

namespace JalveBex.Core.Office365.Infrastructure.Converters;

public static class CalendarEventConverter
{
    private const string Separator = "; ";

    private const string UnsupportedHtmlTag = "meta";

    private const string DescriptionHeader = "X-ALT-DESC;FMTTYPE=text/html";

    private const string AttachmentNameHeader = "X-FILENAME";

    private const string BusyStatusHeader = "X-MICROSOFT-CDO-BUSYSTATUS";

    public const string Extension = "ics";

    private const int FrequencyOccurrenceDefault = 0;

    /// <summary>
    /// This exact text is searched for in the serialized output and replaced by GetProdId. If it
    /// does not match the output exactly, the library's own product id stays.
    /// </summary>
    private const string SourceProdId = "-//github.com/ical-org/ical.net//NONSGML ical.net 5.2.4//EN";

    /// <summary>
    /// For organization "Sales" this gives "-//Sales//NONSGML Event Calendar//EN".
    /// </summary>
    private static string GetProdId(string organization)
    {
        return $"-//{organization}//NONSGML Event Calendar//EN";
    }

    public static async Task<string?> SerializeToIcalendarAsync(Event sourceEvent, string organization, bool skipOccurrence = true)
    {
        // With the default, occurrence instances of a series yield null and nothing is serialized;
        // pass false to convert them as well.
        if (sourceEvent.Type == EventType.Occurrence && skipOccurrence) return null;

        // Stamp, created and last-modified keep only the UTC calendar date, so their time of day
        // is always midnight. Start and end use the event's own time zone id, which must be known
        // to the system or the lookup throws.
        var calendarEvent = new CalendarEvent
        {
            Summary = sourceEvent.Subject,
            Description = await RemoveUnsupportedHtmlTagsAsync(sourceEvent.Body.Content),
            DtStamp = new CalDateTime(Convert.ToDateTime(sourceEvent.CreatedDateTime.GetValueOrDefault().UtcDateTime.Date),
                TimeZoneInfo.Utc.Id),
            Created = new CalDateTime(Convert.ToDateTime(sourceEvent.CreatedDateTime.GetValueOrDefault().UtcDateTime.Date),
                TimeZoneInfo.Utc.Id),
            LastModified = new CalDateTime(Convert.ToDateTime(sourceEvent.LastModifiedDateTime.GetValueOrDefault().UtcDateTime.Date),
                TimeZoneInfo.Utc.Id),
            // An all-day event is one whose start and end carry no time of day.
            Start = new CalDateTime(Convert.ToDateTime(sourceEvent.Start.DateTime),
                TimeZoneInfo.FindSystemTimeZoneById(sourceEvent.Start.TimeZone).Id, sourceEvent.IsAllDay != true),
            End = new CalDateTime(Convert.ToDateTime(sourceEvent.End.DateTime),
                TimeZoneInfo.FindSystemTimeZoneById(sourceEvent.End.TimeZone).Id, sourceEvent.IsAllDay != true),
            // iCalendar priorities: 1 is the highest, 5 normal, 9 the lowest and 0 undefined.
            Priority = sourceEvent.Importance switch { Importance.High => 1, Importance.Normal => 5, Importance.Low => 9, _ => 0 },
            Status = sourceEvent.IsCancelled.GetValueOrDefault() ? "CANCELLED" : "CONFIRMED",
            Attachments = GetAttachments(sourceEvent),
            Organizer = GetOrganizer(sourceEvent),
            Attendees = GetAttendees(sourceEvent),
            Location = GetLocations(sourceEvent),
            RecurrenceRules = GetRecurrencePattern(sourceEvent),
            Alarms =
            {
                new Alarm
                {
                    // The trigger is a duration of ReminderMinutesBeforeStart minutes. For
                    // example, 15 becomes a 15-minute duration, and a missing value gives zero.
                    Action = "DISPLAY",
                    Trigger = new Trigger(Ical.Net.DataTypes.Duration.FromTimeSpanExact(TimeSpan.FromMinutes((Double)sourceEvent.ReminderMinutesBeforeStart.GetValueOrDefault()))),
                    Description = "ACTION"
                }
            }
        };

        // Carries the raw HTML body, meta tags included, as an HTML alternate description next to
        // the cleaned Description set above.
        var descriptionProperty = new CalendarProperty(DescriptionHeader, sourceEvent.Body.Content);
        calendarEvent.Properties.Add(descriptionProperty);

        // A ShowAs of Busy is written as BUSY; a missing value falls back to the enum's default
        // member.
        var busyStatusProperty = new CalendarProperty(BusyStatusHeader, sourceEvent.ShowAs.GetValueOrDefault().ToString().ToUpperInvariant());
        calendarEvent.Properties.Add(busyStatusProperty);

        var calendar = new Calendar();
        calendar.Events.Add(calendarEvent);

        var serializer = new CalendarSerializer();
        // Swaps the library product id for the organization's one; a null result from the
        // serializer passes through as null.
        return serializer.SerializeToString(calendar)?.Replace(SourceProdId, GetProdId(organization));
    }

    /// <summary>
    /// Parses the HTML with AngleSharp, deletes every meta element and writes the whole document
    /// back out. A fragment therefore comes back wrapped in html, head and body elements.
    /// </summary>
    private static async Task<string> RemoveUnsupportedHtmlTagsAsync(string htmlDocumentContent)
    {
        var config = Configuration.Default;
        var context = BrowsingContext.New(config);

        var document = await context.OpenAsync(request => request.Content(htmlDocumentContent));

        var elementsToRemove = document.QuerySelectorAll(UnsupportedHtmlTag);

        foreach (var element in elementsToRemove)
        {
            element.Remove();
        }

        return document.ToHtml();
    }

    private static IList<Attachment> GetAttachments(Event sourceEvent)
    {
        // A false or null HasAttachments gives no attachments, even if the collection holds items.
        if (sourceEvent.HasAttachments != true) return Array.Empty<Attachment>();

        var attachments = new List<Attachment>();

        foreach (var source in sourceEvent.Attachments)
        {
            // Matches OData types such as #microsoft.graph.fileAttachment against the Graph type's
            // full name, ignoring case. File attachments carry their bytes; all others become an
            // empty attachment with only a format type and a file name.
            var attachment = source.ODataType.Contains(typeof(FileAttachment).ToString(), StringComparison.InvariantCultureIgnoreCase)
                ? new Attachment(((FileAttachment)source).ContentBytes)
                : new Attachment();

            attachment.FormatType = source.ContentType;
            attachment.Parameters.Add(AttachmentNameHeader, source.Name);

            attachments.Add(attachment);
        }

        return attachments;
    }

    /// <summary>
    /// Builds a mailto URI from the organizer's address; a null organizer or email address throws
    /// here.
    /// </summary>
    private static Organizer GetOrganizer(Event sourceEvent)
    {
        return new Organizer()
        {
            CommonName = sourceEvent.Organizer.EmailAddress.Name,
            Value = new Uri("mailto:" + sourceEvent.Organizer.EmailAddress.Address)
        };
    }

    private static IList<Attendee> GetAttendees(Event sourceEvent)
    {
        // Hidden attendee lists are left out entirely. Every attendee gets the event-level
        // ResponseRequested as its RSVP. NotResponded, Organizer or missing responses give an
        // empty participation status, and a type or response outside the listed values throws.
        if (sourceEvent.Attendees.Any() == false || sourceEvent.HideAttendees == true) return Array.Empty<Attendee>();

        return sourceEvent.Attendees.Select(sourceAttendee => new Attendee
            {
                CommonName = sourceAttendee.EmailAddress.Name,
                Rsvp = sourceEvent.ResponseRequested.GetValueOrDefault(),
                Role = sourceAttendee.Type switch
                {
                    AttendeeType.Required => Ical.Net.ParticipationRole.RequiredParticipant,
                    AttendeeType.Optional => Ical.Net.ParticipationRole.OptionalParticipant,
                    AttendeeType.Resource => Ical.Net.ParticipationRole.NonParticipant,
                    null => Ical.Net.ParticipationRole.Default,
                    _ => throw new ArgumentOutOfRangeException()
                },
                ParticipationStatus = sourceAttendee.Status.Response switch
                {
                    ResponseType.Accepted => Ical.Net.EventParticipationStatus.Accepted,
                    ResponseType.Declined => Ical.Net.EventParticipationStatus.Declined,
                    ResponseType.TentativelyAccepted => Ical.Net.EventParticipationStatus.Tentative,
                    ResponseType.None => Ical.Net.EventParticipationStatus.Default,
                    ResponseType.NotResponded => String.Empty,
                    ResponseType.Organizer => String.Empty,
                    null => String.Empty,
                    _ => throw new ArgumentOutOfRangeException()
                },
                Value = new Uri("mailto:" + sourceAttendee.EmailAddress.Address)
            })
            .ToList();
    }

    private static string GetLocations(Event sourceEvent)
    {
        // Each location becomes "Name (City State Street Country)", and locations are joined by ";
        // ". For example, two locations give "Hall (Lyon ARA Main St France); Room B (   )" when
        // the second has no address.
        if (sourceEvent.Locations.Any() == false) return String.Empty;

        return String.Join(Separator,
            sourceEvent.Locations.Select(s => (String)$"{s.DisplayName} ({s.Address?.City} {s.Address?.State} {s.Address?.Street} {s.Address?.CountryOrRegion})").ToArray());
    }

    private static IList<RecurrencePattern> GetRecurrencePattern(Event sourceEvent)
    {
        if (sourceEvent.Recurrence == null) return Array.Empty<RecurrencePattern>();

        // Absolute and relative monthly or yearly types map to the same frequency; the relative
        // ones differ only in ByDay. A missing interval becomes 0 and a missing first day of week
        // becomes Monday. For relative types each day carries the week index, with a missing index
        // counted as last. For example, RelativeMonthly with Tuesday and index Second gives the
        // second Tuesday. Until is parsed back from the end date's text and stays null when no end
        // date is set.
        var recurrencePattern = new RecurrencePattern
        {
            Frequency = sourceEvent.Recurrence.Pattern.Type switch
            {
                RecurrencePatternType.Daily => FrequencyType.Daily,
                RecurrencePatternType.Weekly => FrequencyType.Weekly,
                RecurrencePatternType.AbsoluteMonthly => FrequencyType.Monthly,
                RecurrencePatternType.RelativeMonthly => FrequencyType.Monthly,
                RecurrencePatternType.AbsoluteYearly => FrequencyType.Yearly,
                RecurrencePatternType.RelativeYearly => FrequencyType.Yearly,
                _ => FrequencyType.Secondly
            },
            Interval = sourceEvent.Recurrence.Pattern.Interval ?? 0,
            FirstDayOfWeek = (System.DayOfWeek?)sourceEvent.Recurrence.Pattern.FirstDayOfWeek ?? System.DayOfWeek.Monday,
            ByDay = sourceEvent.Recurrence.Pattern.DaysOfWeek?.Select(day => sourceEvent.Recurrence.Pattern.Type is RecurrencePatternType.RelativeMonthly or RecurrencePatternType.RelativeYearly ? new WeekDay((System.DayOfWeek)day, sourceEvent.Recurrence.Pattern.Index switch
                {
                    null => Ical.Net.FrequencyOccurrence.Last,
                    WeekIndex.First => Ical.Net.FrequencyOccurrence.First,
                    WeekIndex.Second => Ical.Net.FrequencyOccurrence.Second,
                    WeekIndex.Third => Ical.Net.FrequencyOccurrence.Third,
                    WeekIndex.Fourth => Ical.Net.FrequencyOccurrence.Fourth,
                    WeekIndex.Last => Ical.Net.FrequencyOccurrence.Last,
                    _ => FrequencyOccurrenceDefault,
                })
                : new WeekDay((System.DayOfWeek)day)).ToList() ?? new List<WeekDay>(),
            ByMonthDay = GetDefaultValues(sourceEvent.Recurrence.Pattern.DayOfMonth).ToList(),
            ByMonth = GetDefaultValues(sourceEvent.Recurrence.Pattern.Month).ToList(),
            Until = sourceEvent.Recurrence.Range.EndDate == null ? null : new CalDateTime(System.DateTime.Parse(sourceEvent.Recurrence.Range.EndDate.ToString()!), false)
        };

        return new List<RecurrencePattern> { recurrencePattern };
    }

    /// <summary>
    /// Turns an optional number into a list holding zero or one item. Zero, which the service
    /// reports for a day of month or month that the pattern does not use, gives an empty list.
    /// </summary>
    private static IEnumerable<Int32> GetDefaultValues(Int32? value)
    {
        // For example, DayOfMonth 15 gives [15], while 0 or null gives an empty list.
        if (value is not null and not 0) return new List<Int32> { value.Value };

        return Enumerable.Empty<Int32>();
    }
}
