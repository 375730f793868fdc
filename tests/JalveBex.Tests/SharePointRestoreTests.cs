/*
 * Runs restore tasks against one shared backup of the sample tenant's root site. The fixture
 * creates a single AgentRun, completes a backup task in its constructor, and keeps the server's
 * object list. Each test first damages the site through Graph or the SharePoint client library,
 * then hands out one restore task and reads the site back. Records appends the new task to every
 * task handed out before, resends the whole list, and waits until the new task has a state. All
 * tests share the run and the site state.
 */
using System.Text.Json;
using Microsoft.SharePoint.Client;
using Xunit;

namespace JalveBex.Tests;

/// <summary>
/// The program backs up the sample tenant's root site once; each test then changes the site and hands out
/// one restore task of that backup.
/// </summary>
public sealed class SharePointRestoreFixture : IDisposable
{
    /// <summary>
    /// Every task handed out so far, in order. The full list is sent on each SetTasks call, so
    /// earlier tasks stay listed.
    /// </summary>
    private readonly List<string> _tasks = [];

    public SharePointRestoreFixture()
    {
        Run = new AgentRun("[]", withMicrosoft365: true);
        Site = AgentRun.Get("sites/root").GetProperty("id").GetString()!;
        // The backup goes through Records, so it becomes the first entry of the task list that
        // every later restore resends.
        var backup = Records(Task("backup", "SHAREPOINT BACKUP", Site, """{ "forceFullBackup": false }"""));
        Assert.Equal("COMPLETED", AgentRun.FinalState(backup, "backup").GetProperty("type").GetString());
        // A snapshot of the server's objects right after the backup. Guid looks names up in this
        // snapshot.
        Objects = Run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value).ToList();
    }

    public AgentRun Run { get; }

    public string Site { get; }

    /// <summary>What the server holds after the backup.</summary>
    public List<JsonElement> Objects { get; }

    /// <summary>
    /// Returns the guid of the first object with that name. First throws if no object has the name,
    /// and if several share it, the earliest in the server's order is used.
    /// </summary>
    public string Guid(string name) => Objects.First(o => o.GetProperty("Name").GetString() == name).GetProperty("Guid").GetString()!;

    /// <summary>
    /// Hands out a SITE task of the feature and waits for its final state; the record up to then.
    /// </summary>
    public List<JsonElement> Records(string task)
    {
        // The task is added before SetTasks, so the list sent includes it along with all earlier
        // ones.
        _tasks.Add(task);
        Run.SetTasks($"[{string.Join(',', _tasks)}]");
        var guid = JsonDocument.Parse(task).RootElement.GetProperty("guid").GetString()!;
        // The result is the full record list, including records of earlier tasks.
        return Run.WaitFor(r => AgentRun.HasState(r, guid), TimeSpan.FromMinutes(3));
    }

    /// <summary>
    /// Builds a SITE task whose site guid is "site-" plus the external id. For example, external id
    /// X gives "site-X", so different sites get different guids.
    /// </summary>
    public static string Task(string guid, string feature, string siteExternalSourceId, string taskOptions) =>
        AgentRun.Task(guid, "SITE", feature, $$"""
            "site": { "guid": "site-{{siteExternalSourceId}}", "externalSourceId": "{{siteExternalSourceId}}" }
            """, taskOptions);

    public void Dispose() => Run.Dispose();
}

public class SharePointRestoreTests(SharePointRestoreFixture backup) : IClassFixture<SharePointRestoreFixture>
{
    /// <summary>
    /// Address of the root site for the client library. The server-relative paths used below start
    /// from it.
    /// </summary>
    private const string SiteUrl = "https://contoso.sharepoint.com";

    private static readonly int ErrorCodeOfOtherError = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.OtherError;

    private string Site => backup.Site;

    /// <summary>A context of the root site through the SharePoint client library, as the agent makes one.</summary>
    private static ClientContext Context()
    {
        var context = new ClientContext(SiteUrl);
        // Adds a fixed bearer Authorization header to every request the context sends, through the
        // ExecutingWebRequest hook.
        context.ExecutingWebRequest += (_, e) => e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer test";
        return context;
    }

    /// <summary>
    /// A restore task whose includeInRestore holds one backed-up object guid, chosen by the caller
    /// from the fixture's snapshot.
    /// </summary>
    private string Restore(string guid, string feature, string includeInRestore) =>
        SharePointRestoreFixture.Task(guid, feature, Site, $$"""{ "includeInRestore": ["{{includeInRestore}}"] }""");

    private static void AssertCompleted(List<JsonElement> records, string task)
    {
        Assert.Equal("COMPLETED", AgentRun.FinalState(records, task).GetProperty("type").GetString());
    }

    /// <summary>
    /// True if some record is a POST to /protected-objects/restore tagged with this task's guid,
    /// that is, the agent fetched backed-up data for this task.
    /// </summary>
    private static bool ReadTheBackup(List<JsonElement> records, string task) =>
        records.Any(r => AgentRun.IsCall(r, "POST", "/protected-objects/restore") && r.TryGetProperty("taskGuid", out var t) && t.GetString() == task);

    /// <summary>
    /// Maps the name of each file in the site drive's delta to its text. Folders are left out
    /// because only items with a file property are taken. Each content read blocks on .Result.
    /// </summary>
    private Dictionary<string, string> Files() =>
        AgentRun.Get($"sites/{Site}/drive/root/delta").GetProperty("value").EnumerateArray()
            .Where(i => i.TryGetProperty("file", out _))
            .ToDictionary(i => i.GetProperty("name").GetString()!,
                i => AgentRun.Graph(HttpMethod.Get, $"sites/{Site}/drive/items/{i.GetProperty("id").GetString()}/content").Content.ReadAsStringAsync().Result);

    /// <summary>
    /// Single throws unless exactly one delta item has that name.
    /// </summary>
    private void DeleteFile(string name)
    {
        var file = AgentRun.Get($"sites/{Site}/drive/root/delta").GetProperty("value").EnumerateArray()
            .Single(i => i.GetProperty("name").GetString() == name);
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"sites/{Site}/drive/items/{file.GetProperty("id").GetString()}").IsSuccessStatusCode);
    }

    private JsonElement[] Equipment() =>
        AgentRun.Get($"sites/{Site}/lists/Equipment/items?expand=fields").GetProperty("value").EnumerateArray().ToArray();

    private void DeleteProjector()
    {
        var projector = Equipment().Single(i => i.GetProperty("fields").GetProperty("Title").GetString() == "Projector");
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"sites/{Site}/lists/Equipment/items/{projector.GetProperty("id").GetString()}").IsSuccessStatusCode);
    }

    /// <summary>
    /// Also checks that the restored item has its backed-up Room value. The attachment path uses
    /// the item's current id, so a recreated item is found by its new id. OpenBinaryStream's value
    /// is only filled once ExecuteQueryAsync has run, which is why the read comes after it.
    /// </summary>
    private async Task<string> ProjectorManualAsync()
    {
        var projector = Equipment().Single(i => i.GetProperty("fields").GetProperty("Title").GetString() == "Projector");
        Assert.Equal("Room 1", projector.GetProperty("fields").GetProperty("Room").GetString());
        using var context = Context();
        var content = context.Web.GetFileByServerRelativeUrl($"/Lists/Equipment/Attachments/{projector.GetProperty("id").GetString()}/manual.txt").OpenBinaryStream();
        await context.ExecuteQueryAsync();
        return await new StreamReader(content.Value).ReadToEndAsync();
    }

    /// <summary>
    /// Deletes through the client library by server-relative URL, not through Graph.
    /// </summary>
    private static async Task DeleteHomePageAsync()
    {
        using var context = Context();
        context.Web.GetFileByServerRelativeUrl("/SitePages/Home.aspx").DeleteObject();
        await context.ExecuteQueryAsync();
    }

    /// <summary>
    /// Loads every item of the SitePages list in one query and returns the canvas content of the
    /// Home.aspx item. The result is null if that field is missing.
    /// </summary>
    private static async Task<string> HomePageAsync()
    {
        using var context = Context();
        var pages = context.Web.GetList($"{SiteUrl}/SitePages").GetItems(CamlQuery.CreateAllItemsQuery());
        context.Load(pages);
        await context.ExecuteQueryAsync();
        return pages.Single(p => p["FileLeafRef"]?.ToString() == "Home.aspx")["CanvasContent1"]?.ToString();
    }

    private static async Task RenameSiteAsync()
    {
        using var context = Context();
        context.Web.Title = "Renamed";
        context.Web.Update();
        await context.ExecuteQueryAsync();
    }

    /// <summary>
    /// Both loads are queued and fetched in a single ExecuteQueryAsync call before Title and the
    /// node titles are read.
    /// </summary>
    private static async Task<(string Title, string[] QuickLaunch)> SiteAsync()
    {
        using var context = Context();
        context.Load(context.Web, w => w.Title);
        context.Load(context.Web.Navigation.QuickLaunch);
        await context.ExecuteQueryAsync();
        return (context.Web.Title, context.Web.Navigation.QuickLaunch.Select(n => n.Title).ToArray());
    }

    [Fact]
    public void A_deleted_file_comes_back_from_the_document_libraries_and_the_others_are_left_as_they_are()
    {
        var before = Files();
        DeleteFile("handbook.txt");

        var records = backup.Records(Restore("doclib", "SHAREPOINT DOCUMENT LIBRARY RESTORE", backup.Guid("documentlibraries")));

        AssertCompleted(records, "doclib");
        Assert.True(ReadTheBackup(records, "doclib"));
        // The dictionaries compare equal only if the same names come back with the same texts.
        Assert.Equal(before, Files());
        var summary = AgentRun.FinalState(records, "doclib").GetProperty("summary");
        // 3 objects = 1 restored (the deleted handbook.txt) + 2 skipped (the files that were left
        // as they are).
        Assert.Equal((3, 1, 2), (summary.GetProperty("totalObjects").GetInt32(), summary.GetProperty("totalSuccessfulObjects").GetInt32(),
            summary.GetProperty("totalSkippedObjects").GetInt32()));
    }

    [Fact]
    public async Task A_deleted_list_item_comes_back_with_its_fields_and_attachment()
    {
        DeleteProjector();

        var records = backup.Records(Restore("list", "SHAREPOINT LIST RESTORE", backup.Guid("lists")));

        AssertCompleted(records, "list");
        Assert.True(ReadTheBackup(records, "list"));
        // Both items are listed again, the deleted Projector among them.
        Assert.Equal(["Projector", "Whiteboard"], Equipment().Select(i => i.GetProperty("fields").GetProperty("Title").GetString()).Order());
        Assert.Equal("Press the red button.", await ProjectorManualAsync());
    }

    [Fact]
    public async Task A_deleted_page_comes_back()
    {
        await DeleteHomePageAsync();

        var records = backup.Records(Restore("pages", "SHAREPOINT PAGE LIBRARY RESTORE", backup.Guid("pagelibrary")));

        AssertCompleted(records, "pages");
        Assert.True(ReadTheBackup(records, "pages"));
        Assert.Contains("<h1>Contoso</h1>", await HomePageAsync());
    }

    [Fact]
    public async Task The_site_gets_its_title_and_navigation_back()
    {
        await RenameSiteAsync();
        // The quick-launch nodes must be loaded in one query before the Equipment node can be
        // picked out and deleted in a second one.
        using (var context = Context())
        {
            var quickLaunch = context.Web.Navigation.QuickLaunch;
            context.Load(quickLaunch);
            await context.ExecuteQueryAsync();
            quickLaunch.Single(n => n.Title == "Equipment").DeleteObject();
            await context.ExecuteQueryAsync();
        }

        // A site restore with empty options, so no includeInRestore list is given.
        var records = backup.Records(SharePointRestoreFixture.Task("site", "SHAREPOINT SITE RESTORE", Site, "{}"));

        AssertCompleted(records, "site");
        var (title, quickLaunchTitles) = await SiteAsync();
        // The title held by the backup, replacing the one set by RenameSiteAsync.
        Assert.Equal("Contoso intranet", title);
        Assert.Contains("Equipment", quickLaunchTitles);
    }

    [Fact]
    public async Task The_whole_site_comes_back_and_a_site_the_backup_never_held_fails()
    {
        DeleteFile("travel.txt");
        DeleteProjector();
        await DeleteHomePageAsync();
        await RenameSiteAsync();
        // Id of a site that this run never backed up.
        var marketing = AgentRun.Get("sites/contoso.sharepoint.com:/sites/marketing").GetProperty("id").GetString()!;

        // The result is not kept, because the next Records call returns the full list, which also
        // holds this task's final state.
        backup.Records(Restore("whole", "SHAREPOINT RESTORE", backup.Guid("office365")));
        // Same feature as "whole", but for the marketing site that the backup never held.
        var records = backup.Records(SharePointRestoreFixture.Task("unknown", "SHAREPOINT RESTORE", marketing, "{}"));

        AssertCompleted(records, "whole");
        Assert.True(ReadTheBackup(records, "whole"));
        Assert.Equal("Book trains when you can.", Files()["travel.txt"]);
        Assert.Equal("Press the red button.", await ProjectorManualAsync());
        Assert.Contains("<h1>Contoso</h1>", await HomePageAsync());
        Assert.Equal("Contoso intranet", (await SiteAsync()).Title);
        var unknown = AgentRun.FinalState(records, "unknown");
        Assert.Equal("FAILED", unknown.GetProperty("type").GetString());
        // The unknown site fails with OtherError.
        Assert.Equal(ErrorCodeOfOtherError, unknown.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }
}
