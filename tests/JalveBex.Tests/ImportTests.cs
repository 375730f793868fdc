/*
 * Runs one IMPORT task with AgentRun's credentials and every import switch on. It waits for the
 * task's state, then checks which users, groups, teams and sites the agent posts.
 */
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class ImportTests
{
    /// <summary>
    /// The $$ raw string inserts AgentRun's credentials through {{...}} while single braces stay
    /// JSON; each IMPORT_* flag enables one entity kind checked below.
    /// </summary>
    private const string Task = $$"""
        [{ "guid": "imp1", "type": "IMPORT",
           "settings": { "serviceConfig": { "guid": "sc1", "name": "tenant", "settings": {
             "credentialsList": [
               { "settingKey": "CLIENT_ID", "settingValue": "{{AgentRun.ClientId}}" },
               { "settingKey": "CLIENT_SECRET", "settingValue": "{{AgentRun.ClientSecret}}" },
               { "settingKey": "TENANT_ID", "settingValue": "{{AgentRun.TenantId}}" } ],
             "entityImportList": [
               { "settingKey": "IMPORT_USERS", "settingValue": "true" },
               { "settingKey": "IMPORT_GROUPS", "settingValue": "true" },
               { "settingKey": "IMPORT_TEAMS", "settingValue": "true" },
               { "settingKey": "IMPORT_SITES", "settingValue": "true" } ] } } } }]
        """;

    /// <summary>
    /// Flattens every POST to /protected-entity/{kind}, since a kind may arrive in several batches,
    /// each an array.
    /// </summary>
    private static JsonElement[] Posted(List<JsonElement> records, string kind) =>
        records.Where(r => AgentRun.IsCall(r, "POST", $"/protected-entity/{kind}"))
            .SelectMany(r => r.GetProperty("body").EnumerateArray()).ToArray();

    [Fact]
    public void Licensed_members_and_the_shared_mailbox_are_imported_with_groups_teams_and_sites()
    {
        using var run = new AgentRun(Task, withMicrosoft365: true);
        // Stops once any state update for imp1 is recorded; the last such update is the one
        // checked.
        var records = run.RunAgentUntil(r => r.Any(x => AgentRun.IsCall(x, "PUT", "/tasks/imp1/state")), TimeSpan.FromMinutes(2));

        Assert.Equal("COMPLETED", records.Last(r => AgentRun.IsCall(r, "PUT", "/tasks/imp1/state")).GetProperty("body").GetProperty("type").GetString());
        // Lee Gu has neither a licence nor a shared mailbox; the scanner account has no mail.
        Assert.Equal(
            ["adele.vance@contoso.onmicrosoft.com USER", "bob.lee@contoso.onmicrosoft.com USER",
             "megan.bowen@contoso.onmicrosoft.com USER", "reception@contoso.onmicrosoft.com SHARED"],
            Posted(records, "tallatixuser").Select(u => $"{u.GetProperty("email").GetString()} {u.GetProperty("userPurpose").GetString()}").Order());
        // Assert.Single fails on zero or several groups; the member count shows membership is
        // imported too.
        var group = Assert.Single(Posted(records, "group"));
        Assert.Equal(("Finance", 2), (group.GetProperty("displayName").GetString(), group.GetProperty("members").GetArrayLength()));
        var team = Assert.Single(Posted(records, "teams"));
        Assert.Equal(("Marketing", true, 2), (team.GetProperty("displayName").GetString(), team.GetProperty("teamsGroup").GetBoolean(),
            team.GetProperty("members").GetArrayLength()));
        // Sorted so the posting order does not matter.
        Assert.Equal(["Contoso intranet", "Finance", "Marketing"], Posted(records, "site").Select(s => s.GetProperty("displayName").GetString()).Order());
    }
}
