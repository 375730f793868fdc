/*
 * Checks that restores of a team's backup bring back SharePoint content deleted from that team's
 * site. Each test first deletes one object (a Campaigns list item, the Home.aspx page, or the
 * channel file brand.txt) through Graph or the SharePoint client library. It then runs a restore
 * task whose includeInRestore holds the backup guid of that object, and asserts that the task's
 * final record is COMPLETED. Last, it reads the site again to check the content is back. The site
 * id comes from the fixture's team, so deletes and checks hit that team's site.
 */
using System.Text.Json;
using Microsoft.SharePoint.Client;
using Xunit;

namespace JalveBex.Tests;

/// <summary>
/// The team site's restores of the backup of the sample team Marketing: each test changes the team's site and hands
/// out one of them.
/// </summary>
[Collection(TeamsRestoreFixture.Name)]
public class TeamsSharePointRestoreTests(TeamsRestoreFixture backup)
{
    private const string SiteUrl = "https://contoso.sharepoint.com/sites/marketing";

    /// <summary>
    /// Resolved through Graph from the fixture's team; xUnit builds a new class instance per test,
    /// so each test looks it up once.
    /// </summary>
    private string Site { get; } = AgentRun.Get($"groups/{backup.Team}/sites/root").GetProperty("id").GetString()!;

    /// <summary>
    /// The $$ raw string keeps single braces as JSON, giving e.g. { "includeInRestore":
    /// ["&lt;guid&gt;"] }; the guid argument is the task name later passed to AssertCompleted.
    /// </summary>
    private string Restore(string guid, string feature, string includeInRestore) =>
        TeamsRestoreFixture.Task(guid, feature, backup.Team, $$"""{ "includeInRestore": ["{{includeInRestore}}"] }""");

    private static void AssertCompleted(List<JsonElement> records, string task) =>
        Assert.Equal("COMPLETED", AgentRun.FinalState(records, task).GetProperty("type").GetString());

    /// <summary>A context of the team site through the SharePoint client library, as the agent makes one.</summary>
    private static ClientContext Context()
    {
        var context = new ClientContext(SiteUrl);
        // Attaches the Authorization header to every request this context sends.
        context.ExecutingWebRequest += (_, e) => e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer test";
        return context;
    }

    private JsonElement[] Campaigns() =>
        AgentRun.Get($"sites/{Site}/lists/Campaigns/items?expand=fields").GetProperty("value").EnumerateArray().ToArray();

    private JsonElement[] DriveItems() =>
        AgentRun.Get($"sites/{Site}/drive/root/delta").GetProperty("value").EnumerateArray().ToArray();

    [Fact]
    public void A_deleted_list_item_of_the_team_site_comes_back()
    {
        var spring = Campaigns().Single(i => i.GetProperty("fields").GetProperty("Title").GetString() == "Spring");
        // The item must really be gone before the restore, or the check below proves nothing.
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"sites/{Site}/lists/Campaigns/items/{spring.GetProperty("id").GetString()}").IsSuccessStatusCode);

        var records = backup.Records(Restore("list", "TEAMS LIST RESTORE", backup.Guid("lists")));

        AssertCompleted(records, "list");
        // Sorting makes the check independent of the order Graph returns the items; Budget is the
        // raw JSON value, so 5000 prints as 5000.
        Assert.Equal(["Spring 5000", "Summer 8000"], Campaigns().Select(i => i.GetProperty("fields"))
            .Select(f => $"{f.GetProperty("Title").GetString()} {f.GetProperty("Budget")}").Order());
    }

    [Fact]
    public async Task A_deleted_page_of_the_team_site_comes_back()
    {
        using (var context = Context())
        {
            // DeleteObject only queues the delete; it runs when ExecuteQueryAsync is awaited.
            context.Web.GetFileByServerRelativeUrl("/sites/marketing/SitePages/Home.aspx").DeleteObject();
            await context.ExecuteQueryAsync();
        }

        var records = backup.Records(Restore("pages", "TEAMS PAGE LIBRARY RESTORE", backup.Guid("pagelibrary")));

        AssertCompleted(records, "pages");
        using var check = Context();
        var pages = check.Web.GetList($"{SiteUrl}/SitePages").GetItems(CamlQuery.CreateAllItemsQuery());
        // The items must be loaded and the query run before their fields can be read.
        check.Load(pages);
        await check.ExecuteQueryAsync();
        Assert.Contains("Campaign calendar", pages.Single(p => p["FileLeafRef"]?.ToString() == "Home.aspx")["CanvasContent1"]?.ToString());
    }

    [Fact]
    public void A_deleted_channel_file_of_the_team_site_comes_back()
    {
        var brand = DriveItems().Single(i => i.GetProperty("name").GetString() == "brand.txt");
        Assert.True(AgentRun.Graph(HttpMethod.Delete, $"sites/{Site}/drive/items/{brand.GetProperty("id").GetString()}").IsSuccessStatusCode);

        var records = backup.Records(Restore("files", "TEAMS DOCUMENT LIBRARY RESTORE", backup.Guid("brand.txt")));

        AssertCompleted(records, "files");
        var restored = DriveItems().Single(i => i.GetProperty("name").GetString() == "brand.txt");
        // The file must return to the General folder, not only somewhere in the drive.
        Assert.Equal("/drive/root:/General", restored.GetProperty("parentReference").GetProperty("path").GetString());
        // Result blocks on the read because this test is synchronous.
        Assert.Equal("Use the blue logo.",
            AgentRun.Graph(HttpMethod.Get, $"sites/{Site}/drive/items/{restored.GetProperty("id").GetString()}/content").Content.ReadAsStringAsync().Result);
    }
}
