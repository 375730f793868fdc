using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class ExchangeContactsTests
{
    /// <summary>
    /// Adele's user id and address, the same values AgentRun.UserTask uses when none are given.
    /// </summary>
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";
    private const string AdeleMail = "adele.vance@contoso.onmicrosoft.com";
    private const string Scanner = "9c0d1e2f-4a5b-4c6d-9e8f-9a0b1c2d3e04";
    private const string ScannerMail = "svc.scanner@contoso.onmicrosoft.com";

    // A user without a mailbox: EWS refuses the impersonation, an error the agent does not map.
    private static readonly int ErrorCodeOfMissingMailbox = (int)JalveBex.Core.Infrastructure.Enums.ErrorCode.OtherError;

    /// <summary>
    /// Unlike AgentRun.Json this does not check the status code, so an error answer is parsed as
    /// well; a body that is not JSON makes Parse throw.
    /// </summary>
    private static JsonElement Json(HttpResponseMessage response) =>
        JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;

    /// <summary>
    /// Adele's contacts through Graph, by display name: the name of their folder and the contact.
    /// </summary>
    private static Dictionary<string, (string Folder, JsonElement Contact)> Contacts() =>
        Json(AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/contactFolders/delta")).GetProperty("value").EnumerateArray()
            .SelectMany(folder => Json(AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/contactFolders/{folder.GetProperty("id").GetString()}/contacts?$top=100"))
                .GetProperty("value").EnumerateArray().Select(contact => (Folder: folder.GetProperty("displayName").GetString()!, Contact: contact)))
            .ToDictionary(c => c.Contact.GetProperty("displayName").GetString()!, c => c);

    /// <summary>
    /// A call to the Microsoft 365 stand-in's EWS (its JSON wire) on Adele's mailbox; its first response.
    /// </summary>
    private static JsonElement Ews(string request)
    {
        // The EWS call needs a token for the Outlook resource, so it is fetched here rather than
        // through AgentRun.Send.
        using var client = new HttpClient();
        var token = Json(client.PostAsync($"https://login.microsoftonline.com/{AgentRun.TenantId}/oauth2/v2.0/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials", ["client_id"] = AgentRun.ClientId, ["client_secret"] = AgentRun.ClientSecret,
                ["scope"] = "https://outlook.office365.com/.default",
            })).Result).GetProperty("access_token").GetString();
        // The request must be one JSON object ending in '}': that brace is cut off, the
        // impersonatedSmtp member is added and the object is closed again. For example {
        // "operation": "X" } becomes { "operation": "X" , "impersonatedSmtp": "adele.vance@…" }.
        var message = new HttpRequestMessage(HttpMethod.Post, "https://outlook.office365.com/EWS/Exchange.asmx")
        {
            Content = new StringContent(request.TrimEnd()[..^1] + $", \"impersonatedSmtp\": \"{AdeleMail}\" }}", Encoding.UTF8, "application/json")
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Only the first entry of the answer's responses array is returned; each call here sends a
        // single operation.
        return Json(client.Send(message)).GetProperty("responses")[0];
    }

    /// <summary>
    /// The contact groups of a folder of Adele's mailbox, with the addresses of their members.
    /// </summary>
    private static Dictionary<string, (string Id, string[] Members)> ContactGroups(string folder) =>
        Ews($$"""{ "operation": "FindItem", "parentFolderId": {{folder}} }""").GetProperty("items").EnumerateArray()
            .Where(i => i.GetProperty("type").GetString() == "ContactGroup")
            .ToDictionary(i => i.GetProperty("props").GetProperty("DisplayName").GetString()!,
                i => (i.GetProperty("props").GetProperty("Id").GetString()!,
                    i.GetProperty("props").GetProperty("Members").EnumerateArray().Select(m => m.GetProperty("address").GetString()!).Order().ToArray()));

    /// <summary>
    /// A metadata POST body is either an array of objects or a single object; both are flattened,
    /// and each object's name is returned. The path matches by its end.
    /// </summary>
    private static IEnumerable<string> Posted(IEnumerable<JsonElement> records, string path) =>
        records.Where(r => AgentRun.IsCall(r, "POST", path)).SelectMany(r => r.GetProperty("body") is { ValueKind: JsonValueKind.Array } list
                ? list.EnumerateArray().ToArray()
                : [r.GetProperty("body")])
            .Select(o => o.GetProperty("name").GetString()!);

    /// <summary>
    /// Returns the text of every file under the staging folder written at or after since, in UTC.
    /// DateTime.MinValue takes them all.
    /// </summary>
    private static string[] Staged(string stagingPath, DateTime since) =>
        Directory.GetFiles(stagingPath, "*", SearchOption.AllDirectories)
            .Where(f => File.GetLastWriteTimeUtc(f) >= since).Select(File.ReadAllText).ToArray();

    [Fact]
    public void Contacts_and_the_contact_list_are_staged_and_recorded_then_a_second_run_takes_only_the_changed_contact()
    {
        using var run = new AgentRun($"[{AgentRun.UserTask("cb1", "EXCHANGE CONTACTS BACKUP", AdeleMail, Adele)}]", withMicrosoft365: true);
        var staging = Path.Combine(run.WorkDirectory, "staging");

        // HasState is true on COMPLETED or FAILED, so the next line checks which of the two it
        // was.
        var first = run.WaitFor(r => AgentRun.HasState(r, "cb1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "cb1").GetProperty("type").GetString());
        // The three contacts are staged as .vcf files. The contact list is staged under its bare
        // name. The expected array is written in sorted order to match Order().
        Assert.Equal(["Alex Wilber.vcf", "Grady Archie.vcf", "Northwind Sales.vcf", "Project team"], Posted(first, "/file/metadata").Order());
        // The first argument is the superset. All four folder names must have been posted, and
        // other directory names may be posted as well.
        Assert.Subset(Posted(first, "/dir/metadata").ToHashSet(), new HashSet<string> { "contacts", "Contacts", "Suppliers", "Contact list" });
        var staged = Staged(staging, DateTime.MinValue);
        Assert.Contains(staged, s => s.StartsWith("BEGIN:VCARD") && s.Contains("FN:Northwind Sales") && s.Contains("sales@northwind.example"));
        // The address's state is its vCard region, beside the city; the country stands last.
        Assert.Contains(staged, s => s.Contains("FN:Northwind Sales") && s.Contains("Seattle;WA;98101;United States"));
        // The contact list's staged text holds its name in quotes and a member's address.
        Assert.Contains(staged, s => s.Contains("\"Project team\"") && s.Contains("bob.lee@contoso.onmicrosoft.com"));

        // Grady's phone is changed and a folder is added, so the second backup has one changed
        // contact and one new folder to take.
        var grady = Contacts()["Grady Archie"].Contact.GetProperty("id").GetString();
        Assert.True(AgentRun.Graph(HttpMethod.Patch, $"users/{Adele}/contacts/{grady}",
            new StringContent("""{ "businessPhones": ["+1 555 0143"] }""", Encoding.UTF8, "application/json")).IsSuccessStatusCode);
        // A new folder below Suppliers, which is already in the backup.
        var suppliers = Contacts()["Northwind Sales"].Contact.GetProperty("parentFolderId").GetString();
        Assert.True(AgentRun.Graph(HttpMethod.Post, $"users/{Adele}/contactFolders/{suppliers}/childFolders",
            new StringContent("""{ "displayName": "Local suppliers" }""", Encoding.UTF8, "application/json")).IsSuccessStatusCode);
        // Taken after the changes and before the new task list, so Staged(staging, changedAt) sees
        // only files the second run writes.
        var changedAt = DateTime.UtcNow;
        // cb2 backs up Adele again. cb3 backs up the scanner account, which has no mailbox.
        run.SetTasks($"[{AgentRun.UserTask("cb1", "EXCHANGE CONTACTS BACKUP", AdeleMail, Adele)}," +
                     $"{AgentRun.UserTask("cb2", "EXCHANGE CONTACTS BACKUP", AdeleMail, Adele)}," +
                     $"{AgentRun.UserTask("cb3", "EXCHANGE CONTACTS BACKUP", ScannerMail, Scanner)}]");

        var all = run.WaitFor(r => AgentRun.HasState(r, "cb2") && AgentRun.HasState(r, "cb3"), TimeSpan.FromMinutes(3));
        // The record is only appended to, so skipping the first run's count leaves the later
        // calls. Of those, only cb2's calls and calls that carry no taskGuid are kept, so that
        // cb3's calls cannot reach the assertions.
        var second = all.Skip(first.Count).Where(r => !r.TryGetProperty("taskGuid", out var t) || t.GetString() == "cb2").ToList();

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "cb2").GetProperty("type").GetString());
        // Only the changed contact is posted again: the second run is incremental.
        Assert.Equal(["Grady Archie.vcf"], Posted(second, "/file/metadata"));
        Assert.Contains("Local suppliers", Posted(second, "/dir/metadata"));
        // Exactly one file is staged after the changes, and it holds the new phone number.
        Assert.Contains("+1 555 0143", Assert.Single(Staged(staging, changedAt)));
        var noMailbox = AgentRun.FinalState(all, "cb3");
        Assert.Equal("FAILED", noMailbox.GetProperty("type").GetString());
        // The failure carries the code for an error the agent does not map.
        Assert.Equal(ErrorCodeOfMissingMailbox, noMailbox.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }

    [Fact]
    public void A_restore_puts_back_the_deleted_contacts_in_their_folders_and_the_contact_list_with_its_members()
    {
        using var run = new AgentRun($"[{AgentRun.UserTask("cb1", "EXCHANGE CONTACTS BACKUP", AdeleMail, Adele)}]", withMicrosoft365: true);
        var first = run.WaitFor(r => AgentRun.HasState(r, "cb1"), TimeSpan.FromMinutes(3));
        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "cb1").GetProperty("type").GetString());

        // Two contacts are deleted through Graph, and the contact list through EWS, so the restore
        // must rebuild both kinds of item.
        var contacts = Contacts();
        foreach (var name in new[] { "Alex Wilber", "Northwind Sales" })
        {
            Assert.True(AgentRun.Graph(HttpMethod.Delete, $"users/{Adele}/contacts/{contacts[name].Contact.GetProperty("id").GetString()}").IsSuccessStatusCode);
        }

        // A deep search from the mailbox root finds the folder whose class marks contact groups;
        // the first match is used.
        var listFolder = Ews("""{ "operation": "FindFolder", "parentFolderId": { "wellKnown": "Root" }, "traversal": "Deep", "filter": { "op": "IsEqualTo", "property": "FolderClass", "value": "IPF.Contact.MOC.ContactGroup" } }""")
            .GetProperty("folders")[0].GetProperty("props").GetProperty("Id").GetString();
        var list = ContactGroups($$"""{ "id": "{{listFolder}}" }""")["Project team"];
        // A hard delete, so the group can only come back through the restore.
        Assert.Equal("Success", Ews($$"""{ "operation": "DeleteItem", "itemIds": ["{{list.Id}}"], "deleteMode": "HardDelete" }""").GetProperty("result").GetString());
        // A folder below Suppliers whose name differs from it only in case.
        var suppliers = contacts["Northwind Sales"].Contact.GetProperty("parentFolderId").GetString();
        // This lets the check below show that Northwind Sales goes back into Suppliers itself and
        // not into this folder.
        Assert.True(AgentRun.Graph(HttpMethod.Post, $"users/{Adele}/contactFolders/{suppliers}/childFolders",
            new StringContent("""{ "displayName": "suppliers" }""", Encoding.UTF8, "application/json")).IsSuccessStatusCode);
        // Adele's feature container: what a restore of her contacts names.
        var office365 = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value)
            .Single(o => o.GetProperty("Name").GetString() == "office365").GetProperty("Guid").GetString();
        // The restore names the office365 container taken from the server's stored objects.
        var options = $$"""{ "includeInRestore": ["{{office365}}"] }""";
        // cr1 restores Adele. cr2 tries to restore the scanner account and must fail.
        run.SetTasks($"[{AgentRun.UserTask("cb1", "EXCHANGE CONTACTS BACKUP", AdeleMail, Adele)}," +
                     $"{AgentRun.UserTask("cr1", "EXCHANGE CONTACTS RESTORE", AdeleMail, Adele, options)}," +
                     $"{AgentRun.UserTask("cr2", "EXCHANGE CONTACTS RESTORE", ScannerMail, Scanner, options)}]");

        var all = run.WaitFor(r => AgentRun.HasState(r, "cr1") && AgentRun.HasState(r, "cr2"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "cr1").GetProperty("type").GetString());
        var restored = Contacts();
        // Exactly the three contacts are present. Grady was never deleted, so this also shows he
        // was not restored twice.
        Assert.Equal(["Alex Wilber", "Grady Archie", "Northwind Sales"], restored.Keys.Order());
        Assert.Equal("Contacts", restored["Alex Wilber"].Folder);
        Assert.Equal("alex@fabrikam.com", restored["Alex Wilber"].Contact.GetProperty("emailAddresses")[0].GetProperty("address").GetString());
        Assert.Equal("+1 555 0100", restored["Alex Wilber"].Contact.GetProperty("mobilePhone").GetString());
        // The folder match is exact, so the case-only twin "suppliers" would fail this check.
        Assert.Equal("Suppliers", restored["Northwind Sales"].Folder);
        Assert.Equal("+1 555 0199", restored["Northwind Sales"].Contact.GetProperty("businessPhones")[0].GetString());
        // ContactGroups sorts the member addresses, so the expected array is given in sorted
        // order.
        Assert.Equal(["alex@fabrikam.com", "bob.lee@contoso.onmicrosoft.com"], ContactGroups("""{ "wellKnown": "Contacts" }""")["Project team"].Members);
        var noMailbox = AgentRun.FinalState(all, "cr2");
        Assert.Equal("FAILED", noMailbox.GetProperty("type").GetString());
        Assert.Equal(ErrorCodeOfMissingMailbox, noMailbox.GetProperty("errorCodes")[0].GetProperty("code").GetInt32());
    }
}
