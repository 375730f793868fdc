using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

/// <summary>
/// The program backs up the sample team Marketing once; each test then changes the team and hands out
/// one restore task of that backup.
/// </summary>
public sealed class TeamsRestoreFixture : IDisposable
{
    private readonly List<string> _tasks = [];

    public TeamsRestoreFixture()
    {
        Run = new AgentRun("[]", withMicrosoft365: true);
        Team = Get("groups").GetProperty("value").EnumerateArray().Single(g => g.GetProperty("displayName").GetString() == "Marketing")
            .GetProperty("id").GetString()!;
        var backup = Records(Task("backup", "TEAMS BACKUP", Team, """{ "forceFullBackup": false }"""));
        Assert.Equal("COMPLETED", AgentRun.FinalState(backup, "backup").GetProperty("type").GetString());
        Objects = Run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value).ToList();
    }

    public AgentRun Run { get; }

    public string Team { get; }

    /// <summary>What the server holds after the backup.</summary>
    public List<JsonElement> Objects { get; }

    public string Guid(string name) => Objects.First(o => o.GetProperty("Name").GetString() == name).GetProperty("Guid").GetString()!;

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

    public static string Task(string guid, string feature, string teamId, string taskOptions, string teamGuid = "team-marketing") => $$"""
        { "guid": "{{guid}}", "type": "TEAMS", "state": { "type": "QUEUED" },
          "settings": {
            "serviceFeature": { "name": "{{feature}}" },
            "serviceConfig": { "guid": "sc1", "name": "tenant", "settings": {
              "credentialsList": [
                { "settingKey": "CLIENT_ID", "settingValue": "{{AgentRun.ClientId}}" },
                { "settingKey": "CLIENT_SECRET", "settingValue": "{{AgentRun.ClientSecret}}" },
                { "settingKey": "TENANT_ID", "settingValue": "{{AgentRun.TenantId}}" } ] } },
            "teams": { "guid": "{{teamGuid}}", "externalSourceId": "{{teamId}}", "name": "Marketing" },
            "site": { "guid": "site-marketing" },
            "optionalProperties": [] },
          "taskOptions": {{taskOptions}},
          "additionalPropertiesMap": { "STAGING_PATH": "staging", "STAGING_MIN_FREE_SPACE": "1" } }
        """;

    public static JsonElement Get(string path) =>
        JsonDocument.Parse(AgentRun.Graph(HttpMethod.Get, path).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result).RootElement;

    public void Dispose() => Run.Dispose();
}

public class TeamsRestoreTests(TeamsRestoreFixture backup) : IClassFixture<TeamsRestoreFixture>
{
    private string Team => backup.Team;

    private string Restore(string guid, string feature, string includeInRestore) =>
        TeamsRestoreFixture.Task(guid, feature, Team, $$"""{ "includeInRestore": ["{{includeInRestore}}"] }""");

    private static void AssertCompleted(List<JsonElement> records, string task) =>
        Assert.Equal("COMPLETED", AgentRun.FinalState(records, task).GetProperty("type").GetString());

    /// <summary>All pages of a listing.</summary>
    private static List<JsonElement> Values(string path)
    {
        var values = new List<JsonElement>();
        for (string? next = path; next != null;)
        {
            var page = TeamsRestoreFixture.Get(next);
            values.AddRange(page.GetProperty("value").EnumerateArray());
            next = page.TryGetProperty("@odata.nextLink", out var link) ? link.GetString()!.Split("/v1.0/")[1] : null;
        }

        return values;
    }

    private JsonElement Channel(string name) => Values($"teams/{Team}/channels").Single(c => c.GetProperty("displayName").GetString() == name);

    private string[] Members() => Values($"teams/{Team}/members").Select(m => m.GetProperty("displayName").GetString()!).Order().ToArray();

    private string Drive => TeamsRestoreFixture.Get($"groups/{Team}/drive").GetProperty("id").GetString()!;

    /// <summary>The files in the folder of the channel's name in the team site's library, by name, with their text.</summary>
    private Dictionary<string, string> Files(string channel) =>
        Values($"drives/{Drive}/root:/{channel}:/children").ToDictionary(i => i.GetProperty("name").GetString()!,
            i => AgentRun.Graph(HttpMethod.Get, $"drives/{Drive}/items/{i.GetProperty("id").GetString()}/content").Content.ReadAsStringAsync().Result);

    private void Delete(string path) => Assert.True(AgentRun.Graph(HttpMethod.Delete, path).IsSuccessStatusCode);

    [Fact]
    public void A_deleted_channel_member_and_channel_file_come_back_with_the_channel_s_conversation()
    {
        var campaigns = Channel("Campaigns").GetProperty("id").GetString();
        Delete($"teams/{Team}/channels/{campaigns}");
        var bob = Values($"teams/{Team}/members").Single(m => m.GetProperty("displayName").GetString() == "Bob Lee").GetProperty("id").GetString();
        Delete($"teams/{Team}/members/{bob}");
        var brand = Values($"drives/{Drive}/root:/General:/children").Single(i => i.GetProperty("name").GetString() == "brand.txt");
        Delete($"drives/{Drive}/items/{brand.GetProperty("id").GetString()}");

        var records = backup.Records(Restore("whole", "TEAMS RESTORE", backup.Guid("teams")));

        AssertCompleted(records, "whole");
        Assert.Equal(["Adele Vance", "Bob Lee"], Members());
        Assert.Equal("Use the blue logo.", Files("General")["brand.txt"]);
        // The channel is made again (a new one), and a tab of it shows its conversation in its files.
        var restored = Channel("Campaigns");
        Assert.NotEqual(campaigns, restored.GetProperty("id").GetString());
        var tab = Values($"teams/{Team}/channels/{restored.GetProperty("id").GetString()}/tabs").Single();
        var conversation = Files("Campaigns")[tab.GetProperty("displayName").GetString()!];
        Assert.Contains("Spring campaign starts next week.", conversation);
        Assert.Contains("The poster:", conversation);
    }
}
