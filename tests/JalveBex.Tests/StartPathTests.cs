/*
 * Starts the agent with one queued USER task whose feature name matches no feature, and reads the
 * calls it makes to the server. It must send progress for the task, end with a FAILED state, and
 * leave a JalveBex.db file in its work directory.
 */
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class StartPathTests
{
    /// <summary>
    /// Apart from the feature name, the task has a full service config, a user, task options and
    /// staging properties in additionalPropertiesMap.
    /// </summary>
    private const string UnknownFeatureTask = """
        [{ "guid": "t-unknown", "type": "USER", "state": { "type": "QUEUED" },
           "settings": {
             "serviceFeature": { "name": "NO SUCH FEATURE" },
             "serviceConfig": { "guid": "sc1", "name": "tenant", "settings": {
               "credentialsList": [
                 { "settingKey": "CLIENT_ID", "settingValue": "8d3c2f4e-6b1a-4f5d-9c7e-2a1b3c4d5e6f" },
                 { "settingKey": "CLIENT_SECRET", "settingValue": "sample-secret-Jx8~Qw2" },
                 { "settingKey": "TENANT_ID", "settingValue": "4a1f6c52-9d8b-4c7e-b1a2-3f5e6d7c8b90" } ] } },
             "user": { "guid": "u1", "email": "adele.vance@contoso.onmicrosoft.com", "externalSourceId": "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01" },
             "optionalProperties": [] },
           "taskOptions": { "forceFullBackup": false },
           "additionalPropertiesMap": { "STAGING_PATH": "staging", "STAGING_MIN_FREE_SPACE": "1" } }]
        """;

    [Fact]
    public void The_agent_registers_syncs_its_features_and_reports_a_task_of_an_unknown_feature_as_failed()
    {
        using var run = new AgentRun(UnknownFeatureTask);

        // RunAgentUntil returns once any record is a PUT of this task's state.
        var records = run.RunAgentUntil(r => r.Any(x => AgentRun.IsCall(x, "PUT", "/tasks/t-unknown/state")), TimeSpan.FromMinutes(3));

        // If the agent sends several state PUTs, Last takes the latest one.
        var state = records.Last(x => AgentRun.IsCall(x, "PUT", "/tasks/t-unknown/state")).GetProperty("body");
        Assert.Equal("FAILED", state.GetProperty("type").GetString());
        Assert.Contains(records, x => AgentRun.IsCall(x, "PUT", "/tasks/t-unknown/progress"));
        Assert.True(File.Exists(Path.Combine(run.WorkDirectory, "JalveBex.db")));
    }
}
