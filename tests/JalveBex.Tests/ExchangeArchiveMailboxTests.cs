using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class ExchangeArchiveMailboxTests
{
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";

    /// <summary>
    /// The final state of a user without an archive must report this code first in its errorCodes.
    /// </summary>
    private static readonly int ErrorCodeOfNoArchive = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.ConfigUserNotAccessArchive;

    private const string Toggles = """[ { "featureToggleId": "CONTEXT_BACKUP_CERTIFICATION_EWS_LEGACY", "enabled": false } ]""";

    /// <summary>
    /// Unlike a bare JSON array of tasks, this form also hands the agent the toggle list.
    /// </summary>
    private static string Tasks(params string[] tasks) => $$"""{ "featureToggles": {{Toggles}}, "tasks": [{{string.Join(",", tasks)}}] }""";

    /// <summary>
    /// Records without a taskGuid member are left out rather than failing the lookup.
    /// </summary>
    private static IEnumerable<JsonElement> Of(IEnumerable<JsonElement> records, string task) =>
        records.Where(r => r.TryGetProperty("taskGuid", out var guid) && guid.GetString() == task);

    /// <summary>
    /// The id of the archive folder of that name below the folder (the archive's top of the
    /// information store when none is given).
    /// </summary>
    private static string Folder(string name, string parent = "ArchiveMsgFolderRoot") =>
        AgentRun.Get($"users/{Adele}/mailFolders/{parent}/childFolders").GetProperty("value").EnumerateArray()
            .Single(f => f.GetProperty("displayName").GetString() == name).GetProperty("id").GetString()!;

    private static JsonElement[] Messages(string folder) =>
        AgentRun.Get($"users/{Adele}/mailFolders/{folder}/messages").GetProperty("value").EnumerateArray().ToArray();

    private static string[] Subjects(string folder) => Messages(folder).Select(m => m.GetProperty("subject").GetString()!).Order().ToArray();

    /// <summary>
    /// Single throws unless exactly one message in the folder has the subject, so a missing or
    /// repeated message fails the test here. The Graph delete must also succeed.
    /// </summary>
    private static void Delete(string folder, string subject) =>
        Assert.True(AgentRun.Graph(HttpMethod.Delete,
            $"users/{Adele}/messages/{Messages(folder).Single(m => m.GetProperty("subject").GetString() == subject).GetProperty("id").GetString()}").IsSuccessStatusCode);

    [Fact]
    public void An_archive_is_staged_and_recorded_then_a_second_run_finds_no_change_and_a_user_without_one_fails()
    {
        // ar3 is the second run of ar1: it starts from the synchronization tokens ar1 sent.
        using var run = new AgentRun(Tasks(AgentRun.UserTask("ar1", "EXCHANGE ARCHIVE MAILBOX BACKUP"),
            AgentRun.UserTask("ar2", "EXCHANGE ARCHIVE MAILBOX BACKUP", "bob.lee@contoso.onmicrosoft.com", "7a8b9c0d-2e3f-4a5b-9c6d-7e8f9a0b1c02"),
            AgentRun.UserTask("ar3", "EXCHANGE ARCHIVE MAILBOX BACKUP")), withMicrosoft365: true);
        var staging = Path.Combine(run.WorkDirectory, "staging");

        // The wait ends only once all three tasks have reported COMPLETED or FAILED, so every
        // final state below is present.
        var records = run.WaitFor(r => new[] { "ar1", "ar2", "ar3" }.All(task => AgentRun.HasState(r, task)), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(records, "ar1").GetProperty("type").GetString());
        Assert.Equal(["Holiday rota", "Q4 numbers", "Year-end review"], ExchangeMailboxTests.PostedSubjects(Of(records, "ar1")).Order());
        // The Q4 folder record must name 2020 as its parent, so the archive's folder nesting has
        // to be kept in the metadata.
        Assert.Contains(records, r => AgentRun.IsCall(r, "POST", "/dir/metadata") && r.GetProperty("body").GetProperty("name").GetString() == "Q4" &&
                                      r.GetProperty("body").GetProperty("parent").GetProperty("name").GetString() == "2020");
        var staged = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        Assert.Equal(3, staged.Length);
        Assert.Contains(staged, mime => mime.Contains("Subject: Q4 numbers") && mime.Contains("The final Q4 numbers."));
        // Each ready-to-store body is an object of boolean members; across all calls exactly three
        // must be true, one for each staged message.
        Assert.Equal(3, records.Where(r => AgentRun.IsCall(r, "POST", "/ready-to-store"))
            .Sum(r => r.GetProperty("body").EnumerateObject().Count(p => p.Value.GetBoolean())));

        Assert.Equal("COMPLETED", AgentRun.FinalState(records, "ar3").GetProperty("type").GetString());
        Assert.Empty(ExchangeMailboxTests.PostedSubjects(Of(records, "ar3")));

        var noArchive = AgentRun.FinalState(records, "ar2");
        Assert.Equal("FAILED", noArchive.GetProperty("type").GetString());
        Assert.Equal(ErrorCodeOfNoArchive, noArchive.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }

    [Fact]
    public void A_restore_of_a_folder_and_a_message_puts_back_the_deleted_archived_messages_in_their_folders()
    {
        using var run = new AgentRun(Tasks(AgentRun.UserTask("ar1", "EXCHANGE ARCHIVE MAILBOX BACKUP")), withMicrosoft365: true);
        var first = run.WaitFor(r => AgentRun.HasState(r, "ar1"), TimeSpan.FromMinutes(3));
        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "ar1").GetProperty("type").GetString());

        // Q4 numbers goes to Deleted Items; Year-end review is gone for good.
        var year = Folder("2020");
        var quarter = Folder("Q4", year);
        Delete(quarter, "Q4 numbers");
        Delete(year, "Year-end review");
        Delete("deleteditems", "Year-end review");
        var objects = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value).ToList();
        var quarterGuid = objects.Single(o => o.GetProperty("Name").GetString() == "Q4").GetProperty("Guid").GetString();
        var reviewGuid = objects.Single(o => o.GetProperty("Type").GetString() == "ARCHIVE_EMAIL" && o.ToString().Contains("Year-end review"))
            .GetProperty("Guid").GetString();
        run.SetTasks(Tasks(AgentRun.UserTask("ar1", "EXCHANGE ARCHIVE MAILBOX BACKUP"),
            AgentRun.UserTask("rs1", "EXCHANGE ARCHIVE MAILBOX RESTORE", taskOptions: $$"""{ "includeInRestore": ["{{quarterGuid}}", "{{reviewGuid}}"] }""")));

        var all = run.WaitFor(r => AgentRun.HasState(r, "rs1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "rs1").GetProperty("type").GetString());
        // The deleted ones are back in their folders, the others are not doubled.
        Assert.Equal(["Year-end review"], Subjects(year));
        // Holiday rota was never deleted and must appear once, so restoring the whole Q4 folder
        // adds only the missing message.
        Assert.Equal(["Holiday rota", "Q4 numbers"], Subjects(quarter));
        // The restored message must carry its original body text, not only its subject.
        Assert.Contains("The final Q4 numbers.", Messages(quarter).Single(m => m.GetProperty("subject").GetString() == "Q4 numbers")
            .GetProperty("body").GetProperty("content").GetString());
    }
}
