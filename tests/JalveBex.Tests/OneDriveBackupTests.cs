/*
 * Runs a OneDrive backup twice for the same drive, changing the drive through Graph in between. It
 * checks that the first run stages every file, posts its metadata and saves a delta token. It
 * checks that the second run stages and posts only the changed file and deletes the removed one.
 * It also checks that a user without a drive fails. Staged content is compared as sorted text, and
 * a timestamp separates the two runs' staged files.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class OneDriveBackupTests
{
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";

    private static readonly int ErrorCodeOfMissingDrive = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.ConfigOneDriveNotProvisioned;

    /// <summary>
    /// A ONEDRIVE BACKUP user task for the given address and object id.
    /// </summary>
    private static string Task(string guid, string email, string externalSourceId) =>
        AgentRun.UserTask(guid, "ONEDRIVE BACKUP", email, externalSourceId);

    private static bool HasState(List<JsonElement> records, string task) => AgentRun.HasState(records, task);

    private static JsonElement FinalState(List<JsonElement> records, string task) => AgentRun.FinalState(records, task);

    private static IEnumerable<string> PostedFileNames(IEnumerable<JsonElement> records) =>
        records.Where(r => AgentRun.IsCall(r, "POST", "/file/metadata"))
            .SelectMany(r => r.GetProperty("body").EnumerateArray()).Select(f => f.GetProperty("name").GetString()!);

    /// <summary>
    /// The expected staged content: items with a file facet from the drive's delta (folders lack
    /// it), downloaded and sorted by content so they compare with Staged regardless of name or
    /// order.
    /// </summary>
    private static string[] DriveFiles() =>
        JsonDocument.Parse(AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/root/delta").Content.ReadAsStringAsync().Result)
            .RootElement.GetProperty("value").EnumerateArray().Where(i => i.TryGetProperty("file", out _))
            .Select(i => AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/items/{i.GetProperty("id").GetString()}/content")
                .Content.ReadAsStringAsync().Result)
            .OrderBy(c => c).ToArray();

    /// <summary>
    /// DateTime.MinValue takes every staged file; a later timestamp keeps only files written at or
    /// after it.
    /// </summary>
    private static string[] Staged(string stagingPath, DateTime since) =>
        Directory.GetFiles(stagingPath, "*", SearchOption.AllDirectories)
            .Where(f => File.GetLastWriteTimeUtc(f) >= since).Select(File.ReadAllText).OrderBy(c => c).ToArray();

    [Fact]
    public void A_drive_is_staged_and_recorded_then_a_second_run_takes_only_the_changes()
    {
        using var run = new AgentRun($"[{Task("od1", "adele.vance@contoso.onmicrosoft.com", Adele)}]", withMicrosoft365: true);
        var staging = Path.Combine(run.WorkDirectory, "staging");
        // Read before the agent runs, so it reflects what the first backup sees.
        var files = DriveFiles();

        var first = run.WaitFor(r => HasState(r, "od1"), TimeSpan.FromMinutes(3));

        var state = FinalState(first, "od1");
        Assert.Equal("COMPLETED", state.GetProperty("type").GetString());
        // Three files and two directories, matching the three names posted below.
        Assert.Equal(3, state.GetProperty("summary").GetProperty("totalObjects").GetInt64());
        Assert.Equal(2, state.GetProperty("summary").GetProperty("totalDirectories").GetInt64());
        Assert.Equal(files, Staged(staging, DateTime.MinValue));
        Assert.Equal(["budget.csv", "notes.txt", "spec.md"], PostedFileNames(first).Order());
        Assert.Contains(first, r => AgentRun.IsCall(r, "POST", "/dir/metadata") && r.GetProperty("body").GetProperty("name").GetString() == "Specs");
        Assert.Equal(3, first.Where(r => AgentRun.IsCall(r, "POST", "/ready-to-store"))
            .Sum(r => r.GetProperty("body").EnumerateObject().Count(p => p.Value.GetBoolean())));
        // The last update of od1's optional properties must carry a non-empty delta token.
        var deltaToken = first.Last(r => AgentRun.IsCall(r, "PATCH", "/tasks/od1/settings/optional-properties"))
            .GetProperty("body")[0].GetProperty("token").GetProperty("deltaToken").GetString();
        Assert.False(string.IsNullOrEmpty(deltaToken));

        // One file changed and one deleted in the tenant; a user without a drive.
        var delta = JsonDocument.Parse(AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/root/delta").Content.ReadAsStringAsync().Result)
            .RootElement.GetProperty("value").EnumerateArray().ToDictionary(i => i.GetProperty("name").GetString()!, i => i.GetProperty("id").GetString());
        // The delta items are keyed by name; ToDictionary throws if two share one.
        Assert.True(AgentRun.Graph(HttpMethod.Put, $"users/{Adele}/drive/items/{delta["notes.txt"]}/content",
            new StringContent("notes changed now", Encoding.UTF8, "text/plain")).IsSuccessStatusCode);
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/drive/items/{delta["budget.csv"]}").IsSuccessStatusCode);
        // Taken after the tenant changes and before SetTasks, so Staged(staging, changedAt) sees
        // only the second run's files; both times are UTC.
        var changedAt = DateTime.UtcNow;
        run.SetTasks($"[{Task("od1", "adele.vance@contoso.onmicrosoft.com", Adele)}," +
                     $"{Task("od2", "adele.vance@contoso.onmicrosoft.com", Adele)}," +
                     $"{Task("od3", "bob.lee@contoso.onmicrosoft.com", "7a8b9c0d-2e3f-4a5b-9c6d-7e8f9a0b1c02")}]");

        var all = run.WaitFor(r => HasState(r, "od2") && HasState(r, "od3"), TimeSpan.FromMinutes(3));
        // all begins with the first run's records, so skipping first.Count leaves the second
        // run's.
        var second = all.Skip(first.Count).ToList();

        Assert.Equal("COMPLETED", FinalState(all, "od2").GetProperty("type").GetString());
        // Only the changed file is posted; the deleted and unchanged ones are not.
        Assert.Equal(["notes.txt"], PostedFileNames(second));
        Assert.Equal(["notes changed now"], Staged(staging, changedAt));
        // The deleted budget.csv shows as exactly one DELETE of a protected object.
        Assert.Single(second, r => r.GetProperty("method").GetString() == "DELETE" &&
                                   r.GetProperty("path").GetString()!.StartsWith("/api/agent/protected-objects/"));
        var noDrive = FinalState(all, "od3");
        Assert.Equal("FAILED", noDrive.GetProperty("type").GetString());
        // A user without a drive fails with ConfigOneDriveNotProvisioned as its first error code.
        Assert.Equal(ErrorCodeOfMissingDrive, noDrive.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }
}
