using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class ExchangeCalendarsTests
{
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";
    private const string AdeleMail = "adele.vance@contoso.onmicrosoft.com";

    private static readonly int ErrorCodeOfMissingMailbox = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.ConfigAccountHasNoLicenseAssigned;

    private static string Backup(string guid, string email = AdeleMail, string externalSourceId = Adele) =>
        AgentRun.UserTask(guid, "EXCHANGE CALENDARS BACKUP", email, externalSourceId);

    /// <summary>
    /// Adele's events (single events and series masters) by subject, each with its calendar's name.
    /// </summary>
    private static Dictionary<string, (string Calendar, JsonElement Event)> Events() =>
        AgentRun.Get($"users/{Adele}/calendars").GetProperty("value").EnumerateArray()
            .SelectMany(c => AgentRun.Get($"users/{Adele}/calendars/{c.GetProperty("id").GetString()}/events").GetProperty("value").EnumerateArray()
                .Select(e => (Calendar: c.GetProperty("name").GetString()!, Event: e)))
            .ToDictionary(e => e.Event.GetProperty("subject").GetString()!);

    /// <summary>
    /// Each file record carries its metadata as a JSON string; parsing it gives subject and type,
    /// joined as "Weekly sync Occurrence". The ordinal sort lets the list match a fixed expected
    /// one whatever order the calls came in.
    /// </summary>
    private static List<string> PostedEvents(IEnumerable<JsonElement> records) =>
        records.Where(r => AgentRun.IsCall(r, "POST", "/file/metadata"))
            .SelectMany(r => r.GetProperty("body").EnumerateArray())
            .Select(f => JsonDocument.Parse(f.GetProperty("metadata").GetString()!).RootElement)
            .Select(m => $"{m.GetProperty("subject").GetString()} {m.GetProperty("type").GetString()}").Order(StringComparer.Ordinal).ToList();

    [Fact]
    public void Calendars_are_staged_and_recorded_then_a_second_run_takes_only_the_changed_event_and_a_user_without_mailbox_fails()
    {
        using var run = new AgentRun($"[{Backup("c1")}]", withMicrosoft365: true);
        var staging = Path.Combine(run.WorkDirectory, "staging");

        var first = run.WaitFor(r => AgentRun.HasState(r, "c1"), TimeSpan.FromMinutes(3));

        var state = AgentRun.FinalState(first, "c1");
        Assert.Equal("COMPLETED", state.GetProperty("type").GetString());
        // Six objects: Planning meeting, Spring break, the Weekly sync series master and its three
        // occurrences, as the list below spells out.
        Assert.Equal(6, state.GetProperty("summary").GetProperty("totalSuccessfulObjects").GetInt64());
        // Ordinal order puts capitals first, so the folder "calendars" sorts after "Calendar" and
        // "Holidays".
        Assert.Equal(["Calendar", "Holidays", "calendars"], first.Where(r => AgentRun.IsCall(r, "POST", "/dir/metadata"))
            .Select(r => r.GetProperty("body").GetProperty("name").GetString()).Order(StringComparer.Ordinal));
        Assert.Equal(["Planning meeting SingleInstance", "Spring break SingleInstance", "Weekly sync Occurrence", "Weekly sync Occurrence",
            "Weekly sync Occurrence", "Weekly sync SeriesMaster"], PostedEvents(first));
        var staged = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
        Assert.Equal(6, staged.Count);
        // An attachment is kept inside its staged event: the file must name agenda.txt and hold
        // the content base64-encoded.
        Assert.Contains(staged, s => s.Contains("agenda.txt") && s.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("1. Goals\n2. Budget"))));

        // One event changed in the tenant; a user without a mailbox.
        var springBreak = Events()["Spring break"].Event.GetProperty("id").GetString();
        Assert.True(AgentRun.Graph(HttpMethod.Patch, $"users/{Adele}/events/{springBreak}",
            new StringContent("""{ "subject": "Spring break (moved)" }""", Encoding.UTF8, "application/json")).IsSuccessStatusCode);
        // c2 is a second backup of Adele, and c3 is a tenant user with no mailbox.
        run.SetTasks($"[{Backup("c1")},{Backup("c2")},{Backup("c3", "diego.siciliani@contoso.onmicrosoft.com", "ce3a4b5c-7d8e-4f9a-8b1c-2d3e4f5a6b07")}]");

        var all = run.WaitFor(r => AgentRun.HasState(r, "c2") && AgentRun.HasState(r, "c3"), TimeSpan.FromMinutes(3));
        // Only the calls recorded after the first backup count here, since the record file is only
        // appended to.
        var second = all.Skip(first.Count).ToList();

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "c2").GetProperty("type").GetString());
        // The second run must post just the renamed event, under its new subject.
        Assert.Equal(["Spring break (moved) SingleInstance"], PostedEvents(second));
        var noMailbox = AgentRun.FinalState(all, "c3");
        Assert.Equal("FAILED", noMailbox.GetProperty("type").GetString());
        Assert.Equal(ErrorCodeOfMissingMailbox, noMailbox.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }

    [Fact]
    public void A_restore_puts_back_deleted_events_in_their_calendars_with_times_attendees_and_attachment()
    {
        using var run = new AgentRun($"[{Backup("b1")}]", withMicrosoft365: true);
        var backedUp = Events();
        Assert.Equal("COMPLETED", AgentRun.FinalState(run.WaitFor(r => AgentRun.HasState(r, "b1"), TimeSpan.FromMinutes(3)), "b1")
            .GetProperty("type").GetString());

        var deleted = new[] { "Planning meeting", "Spring break" }.Select(s => backedUp[s].Event.GetProperty("id").GetString()!).ToList();
        deleted.ForEach(id => Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/events/{id}").IsSuccessStatusCode));
        var guids = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value)
            .Where(o => deleted.Contains(o.GetProperty("ExternalSourceId").GetString())).Select(o => $"\"{o.GetProperty("Guid").GetString()}\"");
        run.SetTasks($"[{Backup("b1")},{AgentRun.UserTask("r1", "EXCHANGE CALENDARS RESTORE", AdeleMail, Adele, $$"""{ "includeInRestore": [{{string.Join(",", guids)}}] }""")}]");

        var all = run.WaitFor(r => AgentRun.HasState(r, "r1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "r1").GetProperty("type").GetString());
        var restored = Events();
        // Events() throws on a repeated subject, so an event restored twice would fail here; equal
        // subject sets mean nothing is missing.
        Assert.Equal(backedUp.Keys.Order(), restored.Keys.Order());
        foreach (var subject in new[] { "Planning meeting", "Spring break" })
        {
            var (before, after) = (backedUp[subject], restored[subject]);
            Assert.Equal(before.Calendar, after.Calendar);
            // A restored event is created anew, so its id must differ while its calendar, times
            // and attendees match.
            Assert.NotEqual(before.Event.GetProperty("id").GetString(), after.Event.GetProperty("id").GetString());
            foreach (var time in new[] { "start", "end" })
            {
                // Raw JSON text is compared, so every member of start and end must come back
                // unchanged.
                Assert.Equal(before.Event.GetProperty(time).GetRawText(), after.Event.GetProperty(time).GetRawText());
            }

            // Attendee addresses are compared as sequences, so their order must be kept too.
            Assert.Equal(before.Event.GetProperty("attendees").EnumerateArray().Select(a => a.GetProperty("emailAddress").GetProperty("address").GetString()),
                after.Event.GetProperty("attendees").EnumerateArray().Select(a => a.GetProperty("emailAddress").GetProperty("address").GetString()));
        }

        var attachments = AgentRun.Get($"users/{Adele}/events/{restored["Planning meeting"].Event.GetProperty("id").GetString()}/attachments").GetProperty("value");
        var agenda = Assert.Single(attachments.EnumerateArray());
        Assert.Equal("agenda.txt", agenda.GetProperty("name").GetString());
        // The attachment's contentBytes must decode back to the text that was staged at backup.
        Assert.Equal("1. Goals\n2. Budget", Encoding.UTF8.GetString(Convert.FromBase64String(agenda.GetProperty("contentBytes").GetString()!)));
    }
}
