/*
 * Runs TEAMS restore tasks against a backup of the Marketing team. TeamsRestoreFixture creates one
 * AgentRun, completes a TEAMS BACKUP task in its constructor, and keeps the server's objects.
 * Records resends every task handed out so far plus the new one and waits for its state.
 * TeamsRestoreTests use the fixture as a collection fixture and share one run and team.
 * TeamDeletedForGoodTests use it as a class fixture, so they get their own instance and backup.
 * Each test damages the team through Graph, hands out a restore, and reads the team back,
 * following @odata.nextLink across listing pages.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

/// <summary>
/// The program backs up the sample team Marketing once for the teams restore tests (of the team and of its
/// site); each test then changes the team and hands out one restore task of that backup.
/// </summary>
[CollectionDefinition(Name)]
public sealed class TeamsRestoreFixture : IDisposable, ICollectionFixture<TeamsRestoreFixture>
{
    /// <summary>
    /// The collection name, used both by the CollectionDefinition attribute here and by the
    /// Collection attribute on TeamsRestoreTests.
    /// </summary>
    public const string Name = "Teams restore";

    /// <summary>
    /// Every task handed out so far; the whole list is resent on each Records call.
    /// </summary>
    private readonly List<string> _tasks = [];

    public TeamsRestoreFixture()
    {
        Run = new AgentRun("[]", withMicrosoft365: true);
        Team = AgentRun.Get("groups").GetProperty("value").EnumerateArray().Single(g => g.GetProperty("displayName").GetString() == "Marketing")
            .GetProperty("id").GetString()!;
        // Team must already be set here, because this Task overload puts Team into the task.
        var backup = Records(Task("backup", "TEAMS BACKUP", """{ "forceFullBackup": false }"""));
        Assert.Equal("COMPLETED", AgentRun.FinalState(backup, "backup").GetProperty("type").GetString());
        Objects = Run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value).ToList();
    }

    public AgentRun Run { get; }

    public string Team { get; }

    /// <summary>What the server holds after the backup.</summary>
    public List<JsonElement> Objects { get; }

    /// <summary>
    /// The optional type separates objects that share a name, such as the channel "Campaigns" asked
    /// for with TEAMS_CHANNEL_DIRECTORY. First throws if nothing matches.
    /// </summary>
    public string Guid(string name, string? type = null) =>
        Objects.First(o => o.GetProperty("Name").GetString() == name && (type == null || o.GetProperty("Type").GetString() == type))
            .GetProperty("Guid").GetString()!;

    /// <summary>
    /// Hands out a TEAMS task of the feature and waits for its final state; the record up to then.
    /// </summary>
    public List<JsonElement> Records(string task)
    {
        _tasks.Add(task);
        Run.SetTasks($"[{string.Join(',', _tasks)}]");
        var guid = JsonDocument.Parse(task).RootElement.GetProperty("guid").GetString()!;
        return Run.WaitFor(r => AgentRun.HasState(r, guid), TimeSpan.FromMinutes(3));
    }

    /// <summary>A TEAMS task of the feature for Marketing.</summary>
    public string Task(string guid, string feature, string taskOptions) => Task(guid, feature, Team, taskOptions);

    /// <summary>
    /// teamGuid defaults to the backed-up team's guid. A task for another team passes its own, such
    /// as "team-unknown". The site guid is always "site-marketing".
    /// </summary>
    public static string Task(string guid, string feature, string teamId, string taskOptions, string teamGuid = "team-marketing") =>
        AgentRun.Task(guid, "TEAMS", feature, $$"""
            "teams": { "guid": "{{teamGuid}}", "externalSourceId": "{{teamId}}", "name": "Marketing" },
            "site": { "guid": "site-marketing" }
            """, taskOptions);

    public void Dispose() => Run.Dispose();
}

[Collection(TeamsRestoreFixture.Name)]
public class TeamsRestoreTests(TeamsRestoreFixture backup)
{
    private static readonly int ErrorCodeOfOtherError = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.OtherError;

    private string Team => backup.Team;

    private string Restore(string guid, string feature, string includeInRestore) =>
        backup.Task(guid, feature, $$"""{ "includeInRestore": ["{{includeInRestore}}"] }""");

    private static void AssertCompleted(List<JsonElement> records, string task) =>
        Assert.Equal("COMPLETED", AgentRun.FinalState(records, task).GetProperty("type").GetString());

    /// <summary>All pages of a listing.</summary>
    internal static List<JsonElement> Values(string path)
    {
        var values = new List<JsonElement>();
        // Follows @odata.nextLink until a page has none. The text after "/v1.0/" becomes the next
        // path: ".../v1.0/teams/x/members?$skiptoken=y" gives "teams/x/members?$skiptoken=y".
        for (string? next = path; next != null;)
        {
            var page = AgentRun.Get(next);
            values.AddRange(page.GetProperty("value").EnumerateArray());
            next = page.TryGetProperty("@odata.nextLink", out var link) ? link.GetString()!.Split("/v1.0/")[1] : null;
        }

        return values;
    }

    private JsonElement Channel(string name) => Values($"teams/{Team}/channels").Single(c => c.GetProperty("displayName").GetString() == name);

    private string[] Members() => Values($"teams/{Team}/members").Select(m => m.GetProperty("displayName").GetString()!).Order().ToArray();

    private string Drive => AgentRun.Get($"groups/{Team}/drive").GetProperty("id").GetString()!;

    private Dictionary<string, string> Files(string channel) => Files(Team, channel);

    /// <summary>The files in the folder of the channel's name in the team site's library, by name, with their text.</summary>
    internal static Dictionary<string, string> Files(string team, string channel)
    {
        // The channel's folder is addressed by name with the root:/{name}:/children path. Each
        // file's text is read by blocking on .Result.
        var drive = AgentRun.Get($"groups/{team}/drive").GetProperty("id").GetString();
        return Values($"drives/{drive}/root:/{channel}:/children").ToDictionary(i => i.GetProperty("name").GetString()!,
            i => AgentRun.Graph(HttpMethod.Get, $"drives/{drive}/items/{i.GetProperty("id").GetString()}/content").Content.ReadAsStringAsync().Result);
    }

    private void Delete(string path) => Assert.True(AgentRun.Graph(HttpMethod.Delete, path).IsSuccessStatusCode);

    /// <summary>
    /// Returns the old id, so Conversation can check that the restored channel is a new one.
    /// </summary>
    private string DeleteChannel(string name)
    {
        var id = Channel(name).GetProperty("id").GetString()!;
        Delete($"teams/{Team}/channels/{id}");
        return id;
    }

    /// <summary>The page that the only tab of the channel made again (not the deleted one) shows.</summary>
    private string Conversation(string name, string deletedId)
    {
        // The channel is looked up by name again, and its id must differ from the deleted one.
        var channel = Channel(name).GetProperty("id").GetString();
        Assert.NotEqual(deletedId, channel);
        // Single throws unless the channel has exactly one tab. That tab's display name is the
        // file name of the conversation page in the channel's folder.
        var tab = Values($"teams/{Team}/channels/{channel}/tabs").Single();
        return Files(name)[tab.GetProperty("displayName").GetString()!];
    }

    /// <summary>
    /// Single throws unless exactly one member has that display name.
    /// </summary>
    private void DeleteMember(string name) =>
        Delete($"teams/{Team}/members/{Values($"teams/{Team}/members").Single(m => m.GetProperty("displayName").GetString() == name).GetProperty("id").GetString()}");

    [Fact]
    public void A_deleted_channel_member_tab_and_channel_file_come_back_with_the_channel_s_conversation()
    {
        var campaigns = DeleteChannel("Campaigns");
        DeleteMember("Bob Lee");
        var general = Channel("General").GetProperty("id").GetString();
        // Deletes the Brand site tab from General, found by its display name among that channel's
        // tabs.
        Delete($"teams/{Team}/channels/{general}/tabs/{Values($"teams/{Team}/channels/{general}/tabs").Single(t => t.GetProperty("displayName").GetString() == "Brand site").GetProperty("id").GetString()}");
        var brand = Values($"drives/{Drive}/root:/General:/children").Single(i => i.GetProperty("name").GetString() == "brand.txt");
        Delete($"drives/{Drive}/items/{brand.GetProperty("id").GetString()}");

        // One restore of the whole team must bring back all four deletions made above.
        var records = backup.Records(Restore("whole", "TEAMS RESTORE", backup.Guid("teams")));

        AssertCompleted(records, "whole");
        Assert.Equal(["Adele Vance", "Bob Lee"], Members());
        Assert.Equal("Use the blue logo.", Files("General")["brand.txt"]);
        // The tab listing is expanded with teamsApp, so the restored tab's app id and website URL
        // can be checked.
        var brandSite = Values($"teams/{Team}/channels/{general}/tabs?$expand=teamsApp").Single(t => t.GetProperty("displayName").GetString() == "Brand site");
        Assert.Equal(("com.microsoft.teamspace.tab.web", "https://contoso.example/brand"),
            (brandSite.GetProperty("teamsApp").GetProperty("id").GetString(), brandSite.GetProperty("configuration").GetProperty("websiteUrl").GetString()));
        // The channel is made again (a new one), and a tab of it shows its conversation in its files.
        var conversation = Conversation("Campaigns", campaigns);
        Assert.Contains("Spring campaign starts next week.", conversation);
        Assert.Contains("The poster:", conversation);
    }

    [Fact]
    public void A_deleted_team_is_restored_from_the_deleted_items_and_a_team_the_backup_never_held_fails()
    {
        Delete($"groups/{Team}");
        // Once the group is deleted, the team can no longer be read.
        Assert.False(AgentRun.Graph(HttpMethod.Get, $"teams/{Team}").IsSuccessStatusCode);

        backup.Records(Restore("team", "TEAMS RESTORE", backup.Guid("teams")));
        // A random team id that the backup never held. It gets its own team guid, so it does not
        // match the backed-up team's guid.
        var records = backup.Records(TeamsRestoreFixture.Task("unknown", "TEAMS RESTORE", System.Guid.NewGuid().ToString(),
            $$"""{ "includeInRestore": ["{{backup.Guid("teams")}}"] }""", "team-unknown"));

        AssertCompleted(records, "team");
        Assert.Equal("Marketing", AgentRun.Get($"teams/{Team}").GetProperty("displayName").GetString());
        // The team left the deleted items, so it was restored from there under its old id.
        Assert.False(AgentRun.Graph(HttpMethod.Get, $"directory/deletedItems/{Team}").IsSuccessStatusCode);
        var unknown = AgentRun.FinalState(records, "unknown");
        Assert.Equal("FAILED", unknown.GetProperty("type").GetString());
        Assert.Equal(ErrorCodeOfOtherError, unknown.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }

    [Fact]
    public void The_channel_restore_makes_a_deleted_channel_again()
    {
        var campaigns = DeleteChannel("Campaigns");

        // The channel object is picked by name and type, since other objects in the snapshot may
        // share the name.
        var records = backup.Records(Restore("channel", "TEAMS CHANNEL RESTORE", backup.Guid("Campaigns", "TEAMS_CHANNEL_DIRECTORY")));

        AssertCompleted(records, "channel");
        Assert.Contains("Spring campaign starts next week.", Conversation("Campaigns", campaigns));
    }

    [Fact]
    public void The_members_restore_adds_a_removed_member_again()
    {
        DeleteMember("Bob Lee");

        var records = backup.Records(Restore("members", "TEAMS MEMBERS RESTORE", backup.Guid("teams")));

        AssertCompleted(records, "members");
        Assert.Equal(["Adele Vance", "Bob Lee"], Members());
    }
}

/// <summary>
/// A team deleted for good is made again by TEAMS RESTORE. On a backup of its own: the restore points the backed-up
/// channels at the new team's.
/// </summary>
public class TeamDeletedForGoodTests(TeamsRestoreFixture backup) : IClassFixture<TeamsRestoreFixture>
{
    [Fact]
    public void A_team_deleted_for_good_is_made_again_with_its_members_channels_tabs_and_files()
    {
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"groups/{backup.Team}").IsSuccessStatusCode);
        // Purging it from the deleted items as well means the restore cannot bring the group back
        // from there.
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"directory/deletedItems/{backup.Team}").IsSuccessStatusCode);

        var records = backup.Records(backup.Task("purged", "TEAMS RESTORE", $$"""{ "includeInRestore": ["{{backup.Guid("teams")}}"] }"""));

        Assert.Equal("COMPLETED", AgentRun.FinalState(records, "purged").GetProperty("type").GetString());
        var team = TeamsRestoreTests.Values("groups").Single(g => g.GetProperty("displayName").GetString() == "Marketing").GetProperty("id").GetString();
        // The restored team is a new group with a new id.
        Assert.NotEqual(backup.Team, team);
        Assert.Equal(["Adele Vance", "Bob Lee"], TeamsRestoreTests.Values($"teams/{team}/members").Select(m => m.GetProperty("displayName").GetString()).Order());
        // Maps each channel name of the new team to the names of its tabs.
        var tabs = TeamsRestoreTests.Values($"teams/{team}/channels").ToDictionary(c => c.GetProperty("displayName").GetString()!,
            c => TeamsRestoreTests.Values($"teams/{team}/channels/{c.GetProperty("id").GetString()}/tabs").Select(t => t.GetProperty("displayName").GetString()!).ToList());
        // Campaigns has one tab, and the file of that tab's name holds the channel's conversation.
        Assert.Contains("Spring campaign starts next week.", TeamsRestoreTests.Files(team!, "Campaigns")[Assert.Single(tabs["Campaigns"])]);
        Assert.Contains("Leads", tabs.Keys);
        // The General channel's tab and file: in the channel made beside the new team's own General.
        Assert.Equal("Use the blue logo.", TeamsRestoreTests.Files(team!, tabs.Single(c => c.Value.Contains("Brand site")).Key)["brand.txt"]);
    }
}
