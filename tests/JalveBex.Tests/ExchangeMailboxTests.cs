/*
 * Drives Exchange mailbox backup and restore tasks through AgentRun and checks two things: the
 * calls the agent records, and the mailbox as read back through Graph. Each test starts a run with
 * a task list and waits for a task's final state. It then changes the mailbox through Graph, EWS
 * or an import session, and replaces the task list with SetTasks. It then checks that only the
 * changes reach the later records. The second run's records are split off by counting the first
 * run's. Messages are found by subject, so each subject must be unique within its folder.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class ExchangeMailboxTests
{
    /// <summary>
    /// Object id of the mailbox user that every helper and test here reads and changes; AdeleMail
    /// is the same user's address, used as the import recipient and the EWS impersonation target.
    /// </summary>
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";
    private const string AdeleMail = "adele.vance@contoso.onmicrosoft.com";

    /// <summary>
    /// Cast to int so it can be compared with the numeric code in a FAILED task state; the task for
    /// a user without a mailbox expects this enum member.
    /// </summary>
    private static readonly int ErrorCodeOfMissingMailbox = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.ConfigAccountHasNoLicenseAssigned;

    // Folders come by EWS, messages by their Graph delta, their MIME by the export API.
    private const string Toggles = """
        [ { "featureToggleId": "GRAPH_MAIL_CHANGES", "enabled": false },
          { "featureToggleId": "OFF_TEAMS_SERVER_SIDE_SYNCHRONIZATION", "enabled": true },
          { "featureToggleId": "LEGACY_EXCHANGE_PROVIDER", "enabled": true },
          { "featureToggleId": "GET_MEMORY_TWEAKS", "enabled": true },
          { "featureToggleId": "METADATA_V3", "enabled": true } ]
        """;

    // Messages by EWS's folder synchronization instead (the switch not thrown).
    private static readonly string EwsToggles = Toggles.Replace("""SYNCHRONIZATION", "enabled": true""", """SYNCHRONIZATION", "enabled": false""");

    /// <summary>
    /// Uses the default toggle list; Tasks(a, b) gives { "featureToggles": [...], "tasks": [a,b] }.
    /// </summary>
    private static string Tasks(params string[] tasks) => TasksWith(Toggles, tasks);

    /// <summary>
    /// With $$ only {{...}} interpolates, so single braces stay literal JSON; tasks are joined by
    /// commas as given, so each must already be a JSON object.
    /// </summary>
    private static string TasksWith(string toggles, params string[] tasks) => $$"""{ "featureToggles": {{toggles}}, "tasks": [{{string.Join(",", tasks)}}] }""";


    /// <summary>
    /// The subjects of the messages whose metadata was sent.
    /// </summary>
    internal static IEnumerable<string> PostedSubjects(IEnumerable<JsonElement> records) =>
        PostedFiles(records).Select(f => JsonDocument.Parse(f.GetProperty("metadata").GetString()!).RootElement.GetProperty("subject").GetString()!);

    /// <summary>
    /// The files whose metadata was sent.
    /// </summary>
    private static IEnumerable<JsonElement> PostedFiles(IEnumerable<JsonElement> records) =>
        records.Where(r => AgentRun.IsCall(r, "POST", "/file/metadata")).SelectMany(r => r.GetProperty("body").EnumerateArray());

    /// <summary>
    /// Reads only the first page, at most 50 messages; folder may be a well-known name such as
    /// "inbox" or a folder id.
    /// </summary>
    private static JsonElement[] Messages(string folder) =>
        AgentRun.Get($"users/{Adele}/mailFolders/{folder}/messages?$top=50").GetProperty("value").EnumerateArray().ToArray();

    /// <summary>
    /// Single throws when no message or more than one has the subject.
    /// </summary>
    private static string MessageId(string folder, string subject) =>
        Messages(folder).Single(m => m.GetProperty("subject").GetString() == subject).GetProperty("id").GetString()!;

    /// <summary>
    /// A new message in the folder, made from MIME through the mailbox's import session.
    /// </summary>
    private static string Import(string folder, string subject)
    {
        // The import session is opened on the primary mailbox, whose id comes from the user's
        // Exchange settings rather than from the user id.
        var mailbox = AgentRun.Get($"users/{Adele}/settings/exchange").GetProperty("primaryMailboxId").GetString();
        var session = AgentRun.Json(AgentRun.Graph(HttpMethod.Post, $"admin/exchange/mailboxes/{mailbox}/createImportSession"));
        // Headers end with CRLF and an empty line separates them from the body, as MIME requires;
        // the subject is inserted unescaped.
        var mime = $"From: bob.lee@contoso.onmicrosoft.com\r\nTo: {AdeleMail}\r\nSubject: {subject}\r\nMIME-Version: 1.0\r\n" +
                   "Content-Type: text/plain; charset=utf-8\r\n\r\nNew mail.\r\n";
        // The session's importUrl is posted to as returned; the itemId that comes back is the new
        // message's id, which the EWS test matches against a posted externalSourceId.
        using var client = new HttpClient();
        return AgentRun.Json(client.PostAsJsonAsync(session.GetProperty("importUrl").GetString(), new
        {
            folderId = MessageFolderId(folder), data = Convert.ToBase64String(Encoding.UTF8.GetBytes(mime)), mode = "create",
        }).Result).GetProperty("itemId").GetString()!;
    }

    /// <summary>
    /// The message's body changed through EWS, as an edit in the mailbox does; its EWS id comes back.
    /// </summary>
    private static string ChangeBody(string folder, string subject, string text)
    {
        var id = MessageId(folder, subject).Replace('_', '+').Replace('-', '/');
        // AlwaysOverwrite replaces the body of the existing message in place, so the second EWS
        // run must report it as changed, not as added.
        var answer = AgentRun.Json(AgentRun.Send(new HttpRequestMessage(HttpMethod.Post, "https://outlook.office365.com/EWS/Exchange.asmx")
        {
            Content = JsonContent.Create(new
            {
                operation = "UpdateItem", impersonatedSmtp = AdeleMail, itemId = id, conflictResolution = "AlwaysOverwrite",
                item = new { type = "EmailMessage", props = new Dictionary<string, object> { ["Body"] = new { bodyType = "Text", text } } },
            }),
        }, "https://outlook.office365.com"));
        // Only the first response is read; a failed update stops the test here instead of
        // surfacing later as a missing changed message.
        Assert.Equal("Success", answer.GetProperty("responses")[0].GetProperty("result").GetString());
        return id;
    }

    /// <summary>
    /// Turns a well-known name such as "inbox" into the folder id that the import request needs.
    /// </summary>
    private static string MessageFolderId(string folder) => AgentRun.Get($"users/{Adele}/mailFolders/{folder}").GetProperty("id").GetString()!;

    [Fact]
    public void A_mailbox_is_staged_and_recorded_then_a_second_run_takes_only_the_changes()
    {
        // One backup task; the staging folder under the run's work directory receives one MIME
        // file per message.
        using var run = new AgentRun(Tasks(AgentRun.UserTask("mb1", "EXCHANGE MAILBOX BACKUP")), withMicrosoft365: true);
        var staging = Path.Combine(run.WorkDirectory, "staging");

        // Waits, at most three minutes, until mb1 has a recorded state; first holds the calls
        // recorded up to then.
        var first = run.WaitFor(r => AgentRun.HasState(r, "mb1"), TimeSpan.FromMinutes(3));

        var state = AgentRun.FinalState(first, "mb1");
        Assert.Equal("COMPLETED", state.GetProperty("type").GetString());
        // Deleted Items is left out; the nested folder is under its parent.
        Assert.Equal(["Launch plan", "Lunch on Friday?", "Quarterly report", "RE: Quarterly report"], PostedSubjects(first).Order());
        // The nested Projects folder must be posted with Inbox as its parent.
        Assert.Contains(first, r => AgentRun.IsCall(r, "POST", "/dir/metadata") && r.GetProperty("body").GetProperty("name").GetString() == "Projects" &&
                                    r.GetProperty("body").GetProperty("parent").GetProperty("name").GetString() == "Inbox");
        Assert.DoesNotContain(first, r => AgentRun.IsCall(r, "POST", "/dir/metadata") && r.GetProperty("body").GetProperty("name").GetString() == "Deleted Items");
        // Four staged files, one per posted subject.
        var staged = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        Assert.Equal(4, staged.Length);
        // The attachment must be inside the staged MIME, not only in metadata.
        Assert.Contains(staged, mime => mime.Contains("Subject: Quarterly report") && mime.Contains("filename=\"q1.csv\""));
        // Each ready-to-store body maps ids to booleans; the true values summed over all calls
        // must equal the four staged messages.
        Assert.Equal(4, first.Where(r => AgentRun.IsCall(r, "POST", "/ready-to-store"))
            .Sum(r => r.GetProperty("body").EnumerateObject().Count(p => p.Value.GetBoolean())));

        // One message added and one deleted in the mailbox; a user whose mailbox is gone.
        Import("inbox", "Budget approved");
        // A deletion that the second run must report.
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/messages/{MessageId("inbox", "Lunch on Friday?")}").IsSuccessStatusCode);
        // mb2 backs up the same mailbox after the changes; mb3 names a user whose mailbox is
        // missing.
        run.SetTasks(Tasks(AgentRun.UserTask("mb1", "EXCHANGE MAILBOX BACKUP"), AgentRun.UserTask("mb2", "EXCHANGE MAILBOX BACKUP"),
            AgentRun.UserTask("mb3", "EXCHANGE MAILBOX BACKUP", "diego.siciliani@contoso.onmicrosoft.com", "ce3a4b5c-7d8e-4f9a-8b1c-2d3e4f5a6b07")));

        var all = run.WaitFor(r => AgentRun.HasState(r, "mb2") && AgentRun.HasState(r, "mb3"), TimeSpan.FromMinutes(3));
        // all begins with the first run's records, so skipping first.Count leaves only what came
        // after SetTasks.
        var second = all.Skip(first.Count).ToList();

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "mb2").GetProperty("type").GetString());
        // Only the imported message is posted; the three unchanged ones are not sent again.
        Assert.Equal(["Budget approved"], PostedSubjects(second));
        // The deleted message shows as exactly one DELETE of a protected object.
        Assert.Single(second, r => r.GetProperty("method").GetString() == "DELETE" &&
                                   r.GetProperty("path").GetString()!.StartsWith("/api/agent/protected-objects/"));
        var noMailbox = AgentRun.FinalState(all, "mb3");
        Assert.Equal("FAILED", noMailbox.GetProperty("type").GetString());
        // Only the first error code is compared.
        Assert.Equal(ErrorCodeOfMissingMailbox, noMailbox.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }

    [Fact]
    public void On_the_EWS_path_a_mailbox_is_staged_then_a_second_run_takes_only_the_added_changed_and_deleted_messages()
    {
        // EwsToggles turns messages over to EWS folder synchronization; the task is otherwise the
        // same as in the first test.
        using var run = new AgentRun(TasksWith(EwsToggles, AgentRun.UserTask("mb1", "EXCHANGE MAILBOX BACKUP")), withMicrosoft365: true);

        var first = run.WaitFor(r => AgentRun.HasState(r, "mb1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "mb1").GetProperty("type").GetString());
        var staged = Directory.GetFiles(Path.Combine(run.WorkDirectory, "staging"), "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        // Each subject must equal a whole header line, so one subject cannot match as part of
        // another line.
        Assert.All(["Launch plan", "Lunch on Friday?", "Quarterly report", "RE: Quarterly report"],
            subject => Assert.Contains(staged, mime => mime.Split('\n').Any(line => line.TrimEnd('\r') == $"Subject: {subject}")));

        var added = Import("inbox", "Budget approved");
        var changed = ChangeBody("inbox", "Quarterly report", "The final figures.");
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/messages/{MessageId("inbox", "Lunch on Friday?")}").IsSuccessStatusCode);
        run.SetTasks(TasksWith(EwsToggles, AgentRun.UserTask("mb1", "EXCHANGE MAILBOX BACKUP"), AgentRun.UserTask("mb2", "EXCHANGE MAILBOX BACKUP")));

        var all = run.WaitFor(r => AgentRun.HasState(r, "mb2"), TimeSpan.FromMinutes(3));
        var second = all.Skip(first.Count).ToList();

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "mb2").GetProperty("type").GetString());
        // Matched by id rather than subject: exactly the added and the changed message are posted;
        // both sides are sorted so order is irrelevant.
        Assert.Equal(new[] { added, changed }.Order(), PostedFiles(second).Select(f => f.GetProperty("externalSourceId").GetString()).Order());
        Assert.Single(second, r => r.GetProperty("method").GetString() == "DELETE" &&
                                   r.GetProperty("path").GetString()!.StartsWith("/api/agent/protected-objects/"));
    }

    [Fact]
    public void A_restore_puts_back_the_deleted_messages_in_their_folders_once()
    {
        using var run = new AgentRun(Tasks(AgentRun.UserTask("mb1", "EXCHANGE MAILBOX BACKUP")), withMicrosoft365: true);
        var first = run.WaitFor(r => AgentRun.HasState(r, "mb1"), TimeSpan.FromMinutes(3));
        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "mb1").GetProperty("type").GetString());

        // Takes the inbox's first child folder, which these tests treat as Projects.
        var projectsId = AgentRun.Get($"users/{Adele}/mailFolders/inbox/childFolders").GetProperty("value")[0].GetProperty("id").GetString()!;
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/messages/{MessageId("inbox", "Quarterly report")}").IsSuccessStatusCode);
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/messages/{MessageId(projectsId, "Launch plan")}").IsSuccessStatusCode);
        // ServerState holds the objects recorded by the backup; Single requires exactly one named
        // Inbox, and its Guid is what includeInRestore selects.
        var inbox = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value)
            .Single(o => o.GetProperty("Name").GetString() == "Inbox").GetProperty("Guid").GetString();
        // Only Inbox is named, yet Launch plan must come back in its nested folder too.
        run.SetTasks(Tasks(AgentRun.UserTask("mb1", "EXCHANGE MAILBOX BACKUP"), AgentRun.UserTask("rs1", "EXCHANGE MAILBOX RESTORE", taskOptions: $$"""{ "includeInRestore": ["{{inbox}}"] }""")));

        var all = run.WaitFor(r => AgentRun.HasState(r, "rs1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "rs1").GetProperty("type").GetString());
        Assert.Contains(all, r => AgentRun.IsCall(r, "POST", "/protected-objects/restore"));
        // The deleted ones are back, the others are not doubled.
        Assert.Equal(["Lunch on Friday?", "Quarterly report"], Messages("inbox").Select(m => m.GetProperty("subject").GetString()).Order());
        // Body text and attachment name show the whole message was restored, not just its headers.
        var report = Messages("inbox").Single(m => m.GetProperty("subject").GetString() == "Quarterly report");
        Assert.Contains("the quarterly report is attached", report.GetProperty("body").GetProperty("content").GetString());
        var attachment = AgentRun.Get($"users/{Adele}/messages/{report.GetProperty("id").GetString()}/attachments").GetProperty("value")[0];
        Assert.Equal("q1.csv", attachment.GetProperty("name").GetString());
        // Projects holds Launch plan once.
        Assert.Equal(["Launch plan"], Messages(projectsId).Select(m => m.GetProperty("subject").GetString()));
    }
}
