/*
 * Backs up the Marketing team three times with one AgentRun and checks the posted metadata, the
 * staged files and the final states. The first round must record the team's details, members,
 * channels, tabs, messages and files, and stage message and file contents. After a new message is
 * posted through Graph, the second round must post just that one file. After the owner is removed,
 * the third task must fail with GraphNoOwner. Each round resends all earlier tasks together with
 * the new one, and the record list keeps growing across rounds.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class TeamsBackupTests
{
    /// <summary>
    /// External id of the team's owner. It is checked in the team details and removed as owner
    /// before the last round.
    /// </summary>
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";

    private static readonly int ErrorCodeOfNoOwner = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.GraphNoOwner;

    private static string Task(string guid, string teamId) => TeamsRestoreFixture.Task(guid, "TEAMS BACKUP", teamId, """{ "forceFullBackup": false }""");

    /// <summary>
    /// Whole metadata objects posted to /{what}/metadata. A body may be a single object or an array
    /// of them, and both shapes are flattened.
    /// </summary>
    private static JsonElement[] Posted(IEnumerable<JsonElement> records, string what) =>
        records.Where(r => AgentRun.IsCall(r, "POST", $"/{what}/metadata"))
            .SelectMany(r => r.GetProperty("body") is { ValueKind: JsonValueKind.Array } body ? body.EnumerateArray().ToArray() : [r.GetProperty("body")])
            .ToArray();

    /// <summary>
    /// Ordinal sort, so the expected arrays must list upper-case names before lower-case ones.
    /// </summary>
    private static string[] Names(IEnumerable<JsonElement> posted) => posted.Select(p => p.GetProperty("name").GetString()!).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The channel messages whose metadata was sent, as "message id/parent id: body".
    /// </summary>
    private static string[] Messages(IEnumerable<JsonElement> records) =>
        Posted(records, "file").Where(f => f.GetProperty("objectType").GetString() == "TEAMS_MESSAGE_ITEM")
            .Select(f => JsonDocument.Parse(f.GetProperty("metadata").GetString()!).RootElement)
            .Select(m => $"{m.GetProperty("teams").GetProperty("idParentMessage")}: {m.GetProperty("body").GetString()}").Order().ToArray();

    [Fact]
    public void A_team_is_recorded_and_staged_then_a_second_run_takes_only_a_new_message_and_a_team_without_owner_fails()
    {
        using var run = new AgentRun("[]", withMicrosoft365: true);
        // The team's id is its group's id, found by display name.
        var team = AgentRun.Get("groups").GetProperty("value").EnumerateArray().Single(g => g.GetProperty("displayName").GetString() == "Marketing")
            .GetProperty("id").GetString()!;
        run.SetTasks($"[{Task("tb1", team)}]");
        var staging = Path.Combine(run.WorkDirectory, "staging");

        var first = run.WaitFor(r => AgentRun.HasState(r, "tb1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "tb1").GetProperty("type").GetString());
        // Exactly one team details post is expected. Its metadata field is a JSON string, so it is
        // parsed again.
        var details = JsonDocument.Parse(Assert.Single(Posted(first, "teams")).GetProperty("metadata").GetString()!).RootElement;
        Assert.Equal(("Marketing", Adele), (details.GetProperty("displayName").GetString(), details.GetProperty("Owner")[0].GetString()));
        // Names of the directories posted under the parent directory with the given name.
        string[] Below(string parent) => Names(Posted(first, "dir").Where(d => d.GetProperty("parent").GetProperty("name").GetString() == parent));
        Assert.Equal(["Adele Vance", "Bob Lee"], Below("teamsMembers"));
        Assert.Equal(["Brand site"], Below("teamsChannelTabs"));
        Assert.Equal(["Adele Vance"], Below("teamsChannelMembers"));
        Assert.Equal(["Campaigns", "General", "Leads"], Below("teamsChannel"));
        var general = AgentRun.Get($"teams/{team}/channels").GetProperty("value").EnumerateArray().Single(c => c.GetProperty("displayName").GetString() == "General");
        var welcome = AgentRun.Get($"teams/{team}/channels/{general.GetProperty("id").GetString()}/messages").GetProperty("value")[0].GetProperty("id").GetString();
        // Strips the html wrapper around each body so the expected strings can hold just the
        // message markup.
        var messages = Messages(first).Select(m => m.Replace("<html><head></head><body>", "").Replace("</body></html>", "")).ToArray();
        // Top-level messages have an empty parent id, so they begin with ": ". The reply "Thanks!"
        // carries the welcome message's id.
        Assert.Equal([": <p><strong>Spring</strong></p><p>Spring campaign starts next week.</p>", ": <p>Welcome to Marketing!</p>", $"{welcome}: <p>Thanks!</p>"],
            messages.Where(m => !m.Contains("poster")));
        // The image a message shows is kept in its body.
        Assert.Contains("<img src=\"data:image/Jpeg;base64,", Assert.Single(messages, m => m.Contains("poster")));
        var files = Names(Posted(first, "file"));
        Assert.Contains("brand.txt", files);
        Assert.Contains("plan.txt", files);
        // Staged files are read as raw bytes: message text is matched as UTF-16 (Encoding.Unicode)
        // and the channel file as UTF-8.
        var staged = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(File.ReadAllBytes).ToArray();
        Assert.Contains(staged, s => Encoding.Unicode.GetString(s).Contains("Welcome to Marketing!"));
        Assert.Contains(staged, s => Encoding.UTF8.GetString(s) == "Use the blue logo.");

        // A new message in General; then the team loses its owner.
        Assert.True(AgentRun.Graph(HttpMethod.Post, $"teams/{team}/channels/{general.GetProperty("id").GetString()}/messages",
            new StringContent("""{"body":{"contentType":"html","content":"<p>Summer plans are in.</p>"}}""", Encoding.UTF8, "application/json")).IsSuccessStatusCode);
        // tb1 stays in the list next to tb2, which backs up the same team again.
        run.SetTasks($"[{Task("tb1", team)},{Task("tb2", team)}]");
        var all = run.WaitFor(r => AgentRun.HasState(r, "tb2"), TimeSpan.FromMinutes(3));
        var second = all.Skip(first.Count).ToList();

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "tb2").GetProperty("type").GetString());
        // Only the new message is posted as a file in this round.
        Assert.Equal(1, Posted(second, "file").Length);
        Assert.Single(Messages(second), m => m.Contains("Summer plans are in."));

        // Deleting the owner's $ref leaves the group without an owner.
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"groups/{team}/owners/{Adele}/$ref").IsSuccessStatusCode);
        run.SetTasks($"[{Task("tb1", team)},{Task("tb2", team)},{Task("tb3", team)}]");
        // The result holds all records so far, including those of tb1 and tb2.
        var last = run.WaitFor(r => AgentRun.HasState(r, "tb3"), TimeSpan.FromMinutes(2));
        var failed = AgentRun.FinalState(last, "tb3");
        Assert.Equal("FAILED", failed.GetProperty("type").GetString());
        Assert.Equal(ErrorCodeOfNoOwner, failed.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }
}
