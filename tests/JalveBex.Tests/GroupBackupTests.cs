/*
 * Checks the GROUP BACKUP task: a group found through Graph by its display name gets its metadata
 * posted once, while a task whose id matches no group ends FAILED.
 */
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class GroupBackupTests
{
    /// <summary>
    /// The group guid is "group-" plus the task guid, so Task("g1", id) gives "group-g1".
    /// </summary>
    private static string Task(string guid, string groupId) => AgentRun.Task(guid, "GROUP", "GROUP BACKUP", $$"""
        "group": { "guid": "group-{{guid}}", "externalSourceId": "{{groupId}}", "name": "Finance" }
        """);

    [Fact]
    public void The_group_metadata_is_posted_and_an_unknown_group_fails()
    {
        // Starts with no tasks so the group id can be read through Graph first.
        using var run = new AgentRun("[]", withMicrosoft365: true);
        var finance = JsonDocument.Parse(AgentRun.Graph(HttpMethod.Get, "groups").Content.ReadAsStringAsync().Result).RootElement
            .GetProperty("value").EnumerateArray().Single(g => g.GetProperty("displayName").GetString() == "Finance").GetProperty("id").GetString();
        run.SetTasks($"[{Task("g1", finance!)},{Task("g2", Guid.Empty.ToString())}]");

        var records = run.WaitFor(r => AgentRun.HasState(r, "g1") && AgentRun.HasState(r, "g2"), TimeSpan.FromMinutes(2));

        Assert.Equal("COMPLETED", AgentRun.FinalState(records, "g1").GetProperty("type").GetString());
        // Assert.Single also proves the failing task posted no group metadata.
        var posted = Assert.Single(records, r => AgentRun.IsCall(r, "POST", "/protected-entity/group/metadata")).GetProperty("body");
        Assert.Equal("group-g1", posted.GetProperty("guid").GetString());
        var metadata = JsonDocument.Parse(posted.GetProperty("metadata").GetString()!).RootElement;
        // The metadata is a JSON string with PascalCase names, parsed a second time.
        Assert.Equal(("Finance", finance), (metadata.GetProperty("DisplayName").GetString(), metadata.GetProperty("Id").GetString()));
        Assert.Equal("FAILED", AgentRun.FinalState(records, "g2").GetProperty("type").GetString());
    }
}
