/*
 * Drives one AgentRun through two SharePoint backup rounds of the sample tenant's root site and
 * checks what the agent posts to the server and writes to staging. The first round's metadata
 * posts and staged files are compared with the site's contents. The test then changes the tenant
 * through Graph calls and hands out the old task plus two new ones. The second round must post
 * only changed objects, delete the removed file's protected object, and refuse a personal site.
 * Records form one growing list, so the second round's share is found by skipping the first
 * round's count.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class SharePointBackupTests
{
    /// <summary>
    /// External id of the user whose personal drive gives the site id for the refused task.
    /// </summary>
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";

    /// <summary>
    /// Error code the final state of the personal-site task must carry.
    /// </summary>
    private static readonly int ErrorCodeOfPersonalSite = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.PersonalSiteNotSupported;

    /// <summary>
    /// A SITE task of SHAREPOINT BACKUP with forceFullBackup off. The guid is what identifies the
    /// task in the records.
    /// </summary>
    private static string Task(string guid, string siteExternalSourceId) =>
        SharePointRestoreFixture.Task(guid, "SHAREPOINT BACKUP", siteExternalSourceId, """{ "forceFullBackup": false }""");

    private static bool HasState(List<JsonElement> records, string task) => AgentRun.HasState(records, task);

    private static JsonElement FinalState(List<JsonElement> records, string task) => AgentRun.FinalState(records, task);

    /// <summary>
    /// Names of the objects posted to /{what}/metadata across the records. A body may be one object
    /// or an array of them, so both shapes are flattened into one list. The list is sorted
    /// ordinally, so upper-case names come first: "Policies" sorts before "documentlibraries", as
    /// the expected dir list below relies on.
    /// </summary>
    private static string[] Posted(IEnumerable<JsonElement> records, string what) =>
        records.Where(r => AgentRun.IsCall(r, "POST", $"/{what}/metadata"))
            .SelectMany(r => r.GetProperty("body") is { ValueKind: JsonValueKind.Array } body ? body.EnumerateArray().ToArray() : [r.GetProperty("body")])
            .Select(f => f.GetProperty("name").GetString()!).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Text of every file under the staging path whose last write time is at or after since,
    /// sorted. DateTime.MinValue takes every file. The write time is read in UTC, so since must be
    /// a UTC time, as DateTime.UtcNow is.
    /// </summary>
    private static string[] Staged(string stagingPath, DateTime since) =>
        Directory.GetFiles(stagingPath, "*", SearchOption.AllDirectories)
            .Where(f => File.GetLastWriteTimeUtc(f) >= since).Select(File.ReadAllText).Order().ToArray();

    [Fact]
    public void A_site_is_staged_and_recorded_then_a_second_run_takes_only_the_changes_and_a_personal_site_is_refused()
    {
        // The run starts with an empty task list. The task is handed out only once the root site's
        // id has been looked up.
        using var run = new AgentRun("[]", withMicrosoft365: true);
        var site = AgentRun.Get("sites/root").GetProperty("id").GetString()!;
        run.SetTasks($"[{Task("sp1", site)}]");
        var staging = Path.Combine(run.WorkDirectory, "staging");

        // The result holds every record up to the point where sp1 has a state.
        var first = run.WaitFor(r => HasState(r, "sp1"), TimeSpan.FromMinutes(3));

        var summary = FinalState(first, "sp1").GetProperty("summary");
        Assert.Equal("COMPLETED", FinalState(first, "sp1").GetProperty("type").GetString());
        Assert.Equal((7, 5), (summary.GetProperty("totalObjects").GetInt32(), summary.GetProperty("totalDirectories").GetInt32()));
        // Maps each Equipment item's title to its id, so the Projector item can be patched later.
        var items = AgentRun.Get($"sites/{site}/lists/Equipment/items?expand=fields").GetProperty("value").EnumerateArray()
            .ToDictionary(i => i.GetProperty("fields").GetProperty("Title").GetString()!, i => i.GetProperty("id").GetString());
        // Four named content files plus three .json files make 7, the same count as totalObjects
        // and as the true ready-to-store flags below.
        Assert.Equal(["Home.aspx", "handbook.txt", "limits.txt", "travel.txt"], Posted(first, "file").Where(n => !n.EndsWith(".json")));
        Assert.Equal(3, Posted(first, "file").Count(n => n.EndsWith(".json")));
        Assert.Equal(["Announcements", "Documents", "Equipment", "Expenses", "Policies", "documentlibraries", "lists", "pagelibrary"], Posted(first, "dir"));
        var staged = Staged(staging, DateTime.MinValue);
        Assert.Contains("Book trains when you can.", staged);
        Assert.Contains(staged, s => s.Contains("<h1>Contoso</h1>"));
        // The list item is staged with its field values and its attachment's text in Base64.
        Assert.Contains(staged, s => s.Contains("\"Projector\"") && s.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Press the red button."))));
        var siteMetadata = first.Single(r => AgentRun.IsCall(r, "POST", "/site/metadata")).GetProperty("body").GetProperty("metadata").GetString()!;
        Assert.Contains("\"Title\":\"Equipment\"", siteMetadata);
        // Each ready-to-store body maps objects to flags. The true flags are counted over all such
        // calls and must total 7.
        Assert.Equal(7, first.Where(r => AgentRun.IsCall(r, "POST", "/ready-to-store"))
            .Sum(r => r.GetProperty("body").EnumerateObject().Count(p => p.Value.GetBoolean())));

        // One file changed and one deleted, one list item changed in the tenant; a personal site.
        var files = AgentRun.Get($"sites/{site}/drive/root/delta").GetProperty("value").EnumerateArray()
            .ToDictionary(i => i.GetProperty("name").GetString()!, i => i.GetProperty("id").GetString());
        Assert.True(AgentRun.Graph(HttpMethod.Put, $"sites/{site}/drive/items/{files["travel.txt"]}/content",
            new StringContent("Book trains and planes.", Encoding.UTF8, "text/plain")).IsSuccessStatusCode);
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"sites/{site}/drive/items/{files["handbook.txt"]}").IsSuccessStatusCode);
        // The server's guid for handbook.txt is read now, before the second round, so it can be
        // matched with the DELETE of its protected object later.
        var handbook = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value)
            .Single(o => o.GetProperty("Name").GetString() == "handbook.txt").GetProperty("Guid").GetString();
        Assert.True(AgentRun.Graph(HttpMethod.Patch, $"sites/{site}/lists/Equipment/items/{items["Projector"]}/fields",
            new StringContent("""{"Room":"Room 9"}""", Encoding.UTF8, "application/json")).IsSuccessStatusCode);
        var personal = AgentRun.Get($"users/{Adele}/drive/root/children").GetProperty("value")[0]
            .GetProperty("parentReference").GetProperty("siteId").GetString()!;
        // Taken after the tenant changes and before the new tasks go out, so only files written in
        // the second round pass the Staged filter.
        var changedAt = DateTime.UtcNow;
        // sp1 stays in the list. sp2 backs up the same site again and sp3 points at the personal
        // site.
        run.SetTasks($"[{Task("sp1", site)},{Task("sp2", site)},{Task("sp3", personal)}]");

        var all = run.WaitFor(r => HasState(r, "sp2") && HasState(r, "sp3"), TimeSpan.FromMinutes(3));
        // WaitFor returns the whole record list, so dropping the first round's count leaves only
        // the second round's records.
        var second = all.Skip(first.Count).ToList();

        Assert.Equal("COMPLETED", FinalState(all, "sp2").GetProperty("type").GetString());
        Assert.Equal(3, FinalState(all, "sp2").GetProperty("summary").GetProperty("totalObjects").GetInt32());
        // Two file posts: the changed travel.txt and one other object.
        Assert.Equal(2, Posted(second, "file").Length);
        Assert.Contains("travel.txt", Posted(second, "file"));
        var changed = Staged(staging, changedAt);
        // Two staged texts: the new file content and the changed list item with its new Room
        // value.
        Assert.Equal(2, changed.Length);
        Assert.Contains("Book trains and planes.", changed);
        Assert.Contains(changed, s => s.Contains("\"Room 9\""));
        // The file deleted from the tenant shows up as a DELETE of its protected object by the
        // guid read earlier.
        Assert.Contains(second, r => AgentRun.IsCall(r, "DELETE", $"/protected-objects/{handbook}/async"));
        var refused = FinalState(all, "sp3");
        Assert.Equal("FAILED", refused.GetProperty("type").GetString());
        Assert.Equal(ErrorCodeOfPersonalSite, refused.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }
}
