/*
 * Backs up a drive, then deletes two files and changes a third through Graph. It then runs a
 * ONEDRIVE RESTORE selecting the recorded drive object. It checks that deleted files return with
 * their backed-up content, that a changed file keeps its new content beside a restored copy, and
 * that a restore for a user without a drive fails.
 */
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class OneDriveRestoreTests
{
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";
    private const string AdeleMail = "adele.vance@contoso.onmicrosoft.com";

    private static readonly int ErrorCodeOfMissingDrive = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.ConfigOneDriveNotProvisioned;

    /// <summary>
    /// Each file of Adele's drive by its path, with its content, read through Graph.
    /// </summary>
    private static Dictionary<string, string> Drive() =>
        JsonDocument.Parse(AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/root/delta").Content.ReadAsStringAsync().Result)
            .RootElement.GetProperty("value").EnumerateArray().Where(i => i.TryGetProperty("file", out _))
            .ToDictionary(
                i => (i.GetProperty("parentReference").GetProperty("path").GetString()!.Split("root:")[1] + "/" + i.GetProperty("name").GetString()).TrimStart('/'),
                i => AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/items/{i.GetProperty("id").GetString()}/content").Content.ReadAsStringAsync().Result);

    [Fact]
    public void A_restore_puts_back_the_backed_up_files_that_were_deleted_or_changed_and_fails_for_a_user_without_a_drive()
    {
        // The backup task is set first; the large file is uploaded before the run is awaited so
        // the backup includes it.
        using var run = new AgentRun($"[{AgentRun.UserTask("b1", "ONEDRIVE BACKUP", AdeleMail, Adele)}]", withMicrosoft365: true);
        // Over the 4 MiB of a simple upload, so that its restore goes through an upload session.
        var large = string.Concat(Enumerable.Range(0, 5 * 1024 * 1024 / 10).Select(n => $"{n:D9}\n"));
        // 5 * 1024 * 1024 / 10 = 524,288 lines, each nine digits and a newline, 10 ASCII
        // characters, so 5,242,880 bytes.
        Assert.True(AgentRun.Graph(HttpMethod.Put, $"users/{Adele}/drive/root:/Documents/large.txt:/content", new StringContent(large)).IsSuccessStatusCode);
        // Drive keys a file by its path below root: parent path "/drive/root:/Documents" and name
        // notes.txt give "/Documents/notes.txt", trimmed to "Documents/notes.txt"; a root file has
        // "/drive/root:" and gives "budget.csv".
        var backedUp = Drive();

        var first = run.WaitFor(r => AgentRun.HasState(r, "b1"), TimeSpan.FromMinutes(3));
        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "b1").GetProperty("type").GetString());

        // Folders are included and keyed by name, so a duplicate name would throw.
        var ids = JsonDocument.Parse(AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/root/delta").Content.ReadAsStringAsync().Result)
            .RootElement.GetProperty("value").EnumerateArray().ToDictionary(i => i.GetProperty("name").GetString()!, i => i.GetProperty("id").GetString());
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/drive/items/{ids["budget.csv"]}").IsSuccessStatusCode);
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/drive/items/{ids["large.txt"]}").IsSuccessStatusCode);
        Assert.True(AgentRun.Graph(HttpMethod.Put, $"users/{Adele}/drive/items/{ids["notes.txt"]}/content", new StringContent("notes changed")).IsSuccessStatusCode);
        // The Guid of the single recorded object named "onedrive" selects the whole drive for
        // restore.
        var oneDrive = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value)
            .Single(o => o.GetProperty("Name").GetString() == "onedrive").GetProperty("Guid").GetString();
        var options = $$"""{ "includeInRestore": ["{{oneDrive}}"] }""";
        // r2 uses the same options for a user without a drive.
        run.SetTasks($"[{AgentRun.UserTask("b1", "ONEDRIVE BACKUP", AdeleMail, Adele)}," +
                     $"{AgentRun.UserTask("r1", "ONEDRIVE RESTORE", AdeleMail, Adele, options)}," +
                     $"{AgentRun.UserTask("r2", "ONEDRIVE RESTORE", "bob.lee@contoso.onmicrosoft.com", "7a8b9c0d-2e3f-4a5b-9c6d-7e8f9a0b1c02", options)}]");

        var all = run.WaitFor(r => AgentRun.HasState(r, "r1") && AgentRun.HasState(r, "r2"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "r1").GetProperty("type").GetString());
        Assert.Contains(all, r => AgentRun.IsCall(r, "POST", "/protected-objects/restore"));
        var restored = Drive();
        // Deleted files come back with their backed-up content.
        Assert.Equal(backedUp["budget.csv"], restored["budget.csv"]);
        Assert.Equal(large, restored["Documents/large.txt"]);
        Assert.Equal(backedUp["Documents/Specs/spec.md"], restored["Documents/Specs/spec.md"]);
        // A changed file stays; its backed-up content comes back beside it under a time-stamped name.
        Assert.Equal("notes changed", restored["Documents/notes.txt"]);
        // Exactly one copy of notes.txt under a name starting "notes___" holds the old content.
        Assert.Equal(backedUp["Documents/notes.txt"], restored.Single(f => f.Key.StartsWith("Documents/notes___")).Value);
        var noDrive = AgentRun.FinalState(all, "r2");
        Assert.Equal("FAILED", noDrive.GetProperty("type").GetString());
        // The failing restore reports ConfigOneDriveNotProvisioned first.
        Assert.Equal(ErrorCodeOfMissingDrive, noDrive.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }
}
