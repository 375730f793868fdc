using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class DataVerificationTests
{
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";

    /// <summary>
    /// The trailing argument is spliced in right after the user object, so any extra task members
    /// must begin with a comma, as the verification task's members do.
    /// </summary>
    private static string Task(string guid, string type, string feature, string more) => AgentRun.Task(guid, type, feature, $$"""
        "user": { "guid": "u-adele", "email": "adele.vance@contoso.onmicrosoft.com", "externalSourceId": "{{Adele}}" }{{more}}
        """);

    [Fact]
    public void An_altered_staged_file_is_downloaded_again_and_counted_fixed_the_others_ok()
    {
        var backup = Task("od1", "USER", "ONEDRIVE BACKUP", "");
        using var run = new AgentRun($"[{backup}]", withMicrosoft365: true);
        var first = run.WaitFor(r => AgentRun.HasState(r, "od1"), TimeSpan.FromMinutes(3));

        // The verification task needs the backup's feature container, which is taken as the parent
        // guid of the record for the Documents folder.
        var container = first.Single(r => AgentRun.IsCall(r, "POST", "/dir/metadata") &&
                                           r.GetProperty("body").GetProperty("name").GetString() == "Documents")
            .GetProperty("body").GetProperty("parent").GetProperty("guid").GetString();
        var notes = Directory.GetFiles(Path.Combine(run.WorkDirectory, "staging"), "*", SearchOption.AllDirectories)
            .Single(f => File.ReadAllText(f) == "Meeting notes");
        File.AppendAllText(notes, " altered");
        run.SetTasks($"[{backup},{Task("dv1", "DATA_VERIFICATION", "DATA VERIFICATION",
            $", \"protectedEntityType\": \"USER\", \"featureContainerGuid\": \"{container}\"")}]");

        var all = run.WaitFor(r => AgentRun.HasState(r, "dv1"), TimeSpan.FromMinutes(3));
        // The record file only grows, so skipping the lines already read after the backup leaves
        // just the verification's own calls.
        var dv = all.Skip(first.Count).ToList();

        // Keyed by the path segment before /data-verification-status, which the assertions below
        // match to a staged file's name. ToDictionary throws on a repeated key, so each file may
        // be reported only once.
        var statuses = dv.Where(r => AgentRun.IsCall(r, "PUT", "/data-verification-status"))
            .ToDictionary(r => r.GetProperty("path").GetString()!.Split('/')[^2],
                r => r.GetProperty("body").GetProperty("verificationStatus").GetString());
        Assert.Equal(3, statuses.Count);
        Assert.Equal("CORRUPTED", statuses[Path.GetFileName(notes)]);
        Assert.Equal(2, statuses.Values.Count(s => s == "OK"));
        Assert.Equal(["notes.txt"], dv.Where(r => AgentRun.IsCall(r, "POST", "/file/metadata"))
            .SelectMany(r => r.GetProperty("body").EnumerateArray()).Select(f => f.GetProperty("name").GetString()));
        Assert.Single(dv, r => AgentRun.IsCall(r, "POST", "/ready-to-store") &&
                               r.GetProperty("body").EnumerateObject().Single().Value.GetBoolean());
        var state = dv.Last(r => AgentRun.IsCall(r, "PUT", "/tasks/dv1/state")).GetProperty("body");
        // Not every version matched: the verification ends with failures (FAILED on the wire).
        Assert.Equal("FAILED", state.GetProperty("type").GetString());
        var summary = state.GetProperty("summary");
        Assert.Equal((3, 2, 1, 0, 0), (summary.GetProperty("totalObjects").GetInt32(), summary.GetProperty("correct").GetInt32(),
            summary.GetProperty("fixed").GetInt32(), summary.GetProperty("corrupted").GetInt32(), summary.GetProperty("failed").GetInt32()));
    }
}
