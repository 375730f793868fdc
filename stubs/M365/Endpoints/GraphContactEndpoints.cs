// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: contact folders (the folders of class IPF.Contact) and contacts of a user's mailbox (the same mailbox EWS
// serves): list, get, delta of the folders and of the contacts of a folder (from the mailbox's change log), create
// folder, create, update and delete contact, open extensions of a contact.
using System.Text;
using System.Text.Json.Nodes;
using M365.Store;
using static M365.Endpoints.GraphMailEndpoints;

namespace M365.Endpoints;

public static class GraphContactEndpoints
{
    private const string ContactClass = "IPF.Contact";

    // What a contact holds of its own; the rest of its Graph shape is made from the item.
    private static readonly string[] ReadOnly = ["id", "parentFolderId", "createdDateTime", "lastModifiedDateTime", "changeKey", "@odata.etag", "@odata.type", "extensions"];

    public static void MapGraphContacts(this GraphRouter graph)
    {
        graph.Get("users/{user}/contactFolders", r => WithMailbox(r, m =>
            r.Json(r.Page(m.Children(m.WellKnown["Contacts"]).Where(IsContactFolder).Select(ContactFolder).ToList(), $"users('{r["user"]}')/contactFolders"))));

        graph.Get("users/{user}/contactFolders/delta", r => WithMailbox(r, m => FolderDelta(r, m)));

        graph.Get("users/{user}/contactFolders/{folder}", r => WithMailbox(r, m => r.Json(r.Select(ContactFolder(ContactFolderOf(m, r["folder"]))))));

        graph.Get("users/{user}/contactFolders/{folder}/childFolders", r => WithMailbox(r, m =>
            r.Json(r.Page(m.Children(ContactFolderOf(m, r["folder"]).Id).Where(IsContactFolder).Select(ContactFolder).ToList(), "Collection(contactFolder)"))));

        graph.Post("users/{user}/contactFolders/{folder}/childFolders", async r =>
        {
            var body = await r.BodyAsync();
            var name = (string)body["displayName"] ?? throw new GraphException(400, "ErrorInvalidRequest", "displayName is required.");
            await WithMailbox(r, m =>
            {
                var parent = ContactFolderOf(m, r["folder"]);
                if (m.Children(parent.Id).Any(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new GraphException(409, "ErrorFolderExists", "A folder with the specified name already exists.");
                }

                return r.Json(ContactFolder(m.CreateFolder(parent.Id, name, ContactClass)), 201);
            });
        });

        graph.Get("users/{user}/contactFolders/{folder}/contacts", r => WithMailbox(r, m =>
        {
            var contacts = m.ItemsIn(ContactFolderOf(m, r["folder"]).Id).Where(i => i.Kind == ItemKind.Contact).OrderBy(i => i.CreatedSeq)
                .Select(i => Contact(r, i)).ToList();
            var page = r.Page(contacts, "Collection(contact)");
            if (string.Equals(r.Query("count"), "true", StringComparison.OrdinalIgnoreCase))
            {
                page["@odata.count"] = contacts.Count;
            }

            return r.Json(page);
        }));

        graph.Get("users/{user}/contactFolders/{folder}/contacts/delta", r => WithMailbox(r, m => ContactDelta(r, m, ContactFolderOf(m, r["folder"]))));

        graph.Post("users/{user}/contactFolders/{folder}/contacts", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var folder = ContactFolderOf(m, r["folder"]);
                var item = m.AddItem(folder.Id, ItemKind.Contact, i =>
                {
                    i.Graph = new JsonObject();
                    Write(i, body);
                    i.BodyType = "Text";
                });
                return r.Json(Contact(r, item), 201);
            });
        });

        graph.Get("users/{user}/contacts/{contact}", r => WithMailbox(r, m => r.Json(r.Select(Contact(r, ContactOf(m, r["contact"]))))));
        graph.Get("users/{user}/contactFolders/{folder}/contacts/{contact}", r => WithMailbox(r, m => r.Json(r.Select(Contact(r, ContactOf(m, r["contact"]))))));

        graph.Patch("users/{user}/contacts/{contact}", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var item = ContactOf(m, r["contact"]);
                Write(item, body);
                m.Touch(item);
                return r.Json(Contact(r, item));
            });
        });

        graph.Delete("users/{user}/contacts/{contact}", r => WithMailbox(r, m =>
        {
            // As with messages, a deleted contact goes to Deleted Items.
            var item = ContactOf(m, r["contact"]);
            m.MoveItem(item, m.WellKnown["DeletedItems"]);
            return r.NoContent();
        }));

        graph.Post("users/{user}/contacts/{contact}/extensions", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var item = ContactOf(m, r["contact"]);
                var name = (string)body["extensionName"] ?? throw new GraphException(400, "ErrorInvalidRequest", "extensionName is required.");
                body["id"] = "Microsoft.OutlookServices.OpenTypeExtension." + name;
                item.Extensions[name] = body;
                m.Touch(item);
                return r.Json(body.DeepClone(), 201);
            });
        });
    }

    private static bool IsContactFolder(MailFolder folder) => folder.FolderClass == ContactClass;

    private static MailFolder ContactFolderOf(Mailbox mailbox, string idOrName)
    {
        var folder = FolderOf(mailbox, idOrName);
        return IsContactFolder(folder) ? folder : throw new GraphException(404, "ErrorItemNotFound", "The specified object was not found in the store.");
    }

    private static MailItem ContactOf(Mailbox mailbox, string id)
    {
        var item = MessageOf(mailbox, id);
        return item.Kind == ItemKind.Contact ? item : throw new GraphException(404, "ErrorItemNotFound", "The specified object was not found in the store.");
    }

    private static JsonObject ContactFolder(MailFolder folder) => new()
    {
        ["id"] = Ids.ToGraph(folder.Id),
        ["displayName"] = folder.DisplayName,
        ["parentFolderId"] = Ids.ToGraph(folder.ParentId),
    };

    /// <summary>The contact's own properties as the item keeps them, with its ids, times and (with $expand) extensions.</summary>
    private static JsonObject Contact(GraphRequest r, MailItem item)
    {
        var contact = new JsonObject
        {
            ["@odata.etag"] = $"W/\"{ChangeKey(item)}\"",
            ["id"] = Ids.ToGraph(item.Id),
            ["createdDateTime"] = GraphEndpoints.Date(item.Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(item.Modified),
            ["changeKey"] = ChangeKey(item),
            ["parentFolderId"] = Ids.ToGraph(item.FolderId),
            ["displayName"] = item.Subject,
        };
        foreach (var (key, value) in item.Graph ?? new JsonObject())
        {
            if (!ReadOnly.Contains(key) && key != "displayName")
            {
                contact[key] = value?.DeepClone();
            }
        }

        contact["personalNotes"] ??= item.Body;
        if (r.Query("expand")?.StartsWith("extensions", StringComparison.OrdinalIgnoreCase) == true)
        {
            // "Extensions($filter=Id eq 'Name')" gives the extension of that name only.
            var filter = System.Text.RegularExpressions.Regex.Match(r.Query("expand"), "eq '([^']*)'");
            contact["extensions"] = new JsonArray(item.Extensions.Values
                .Where(e => !filter.Success || (string)e["extensionName"] == filter.Groups[1].Value)
                .Select(e => (JsonNode)e.DeepClone()).ToArray());
        }

        return contact;
    }

    /// <summary>Takes the writable properties of a create or an update into the item.</summary>
    private static void Write(MailItem item, JsonObject body)
    {
        foreach (var (key, value) in body)
        {
            if (!ReadOnly.Contains(key) && !key.StartsWith('@'))
            {
                item.Graph[key] = value?.DeepClone();
            }
        }

        item.Subject = (string)item.Graph["displayName"] ?? $"{(string)item.Graph["givenName"]} {(string)item.Graph["surname"]}".Trim();
        item.Body = (string)item.Graph["personalNotes"] ?? item.Body ?? string.Empty;
    }

    /// <summary>Every contact folder of the mailbox, then only the folders changed after the delta token (deleted ones as @removed).</summary>
    private static Task FolderDelta(GraphRequest r, Mailbox mailbox)
    {
        var root = mailbox.WellKnown["Root"];
        var since = ReadToken(r, mailbox, "graph-contactFolders", root);
        var changes = mailbox.FolderChanges(root, since)
            .Where(c => c.Folder == null || IsContactFolder(c.Folder))
            .Select(c => c.Folder != null
                ? ContactFolder(c.Folder)
                : new JsonObject { ["id"] = Ids.ToGraph(c.Id), ["@removed"] = new JsonObject { ["reason"] = "deleted" } })
            .ToList();
        return r.Json(DeltaPage(r, mailbox, changes, "Collection(contactFolder)", "graph-contactFolders", root,
            $"users/{Uri.EscapeDataString(r["user"])}/contactFolders/delta"));
    }

    /// <summary>The contacts of a folder, then only what changed after the delta token (deleted or moved away as @removed).</summary>
    private static Task ContactDelta(GraphRequest r, Mailbox mailbox, MailFolder folder)
    {
        var since = ReadToken(r, mailbox, "graph-contacts", folder.Id);
        var changes = mailbox.ItemChanges(folder.Id, since)
            .Where(c => c.Item == null || c.Item.Kind == ItemKind.Contact)
            .Select(c => c.Item != null
                ? Contact(r, c.Item)
                : new JsonObject { ["id"] = Ids.ToGraph(c.Id), ["@removed"] = new JsonObject { ["reason"] = "deleted" } })
            .ToList();
        return r.Json(DeltaPage(r, mailbox, changes, "Collection(contact)", "graph-contacts", folder.Id,
            $"users/{Uri.EscapeDataString(r["user"])}/contactFolders/{Uri.EscapeDataString(r["folder"])}/contacts/delta"));
    }

    private static long ReadToken(GraphRequest r, Mailbox mailbox, string scope, string folderId)
    {
        var token = r.Query("deltatoken");
        try
        {
            return string.IsNullOrEmpty(token) ? 0 : mailbox.ReadSyncState(Encoding.UTF8.GetString(Convert.FromBase64String(token)), scope, folderId);
        }
        catch (Exception e) when (e is StoreException or FormatException)
        {
            throw new GraphException(410, "SyncStateNotFound", "The sync state generation is not valid.");
        }
    }

    private static JsonObject DeltaPage(GraphRequest r, Mailbox mailbox, List<JsonObject> changes, string context, string scope, string folderId, string path)
    {
        var page = r.Page(changes, context, defaultPageSize: 10);
        if (page["@odata.nextLink"] == null)
        {
            var state = Convert.ToBase64String(Encoding.UTF8.GetBytes(mailbox.SyncState(scope, folderId, mailbox.Seq)));
            page["@odata.deltaLink"] = $"{r.BaseUrl}/{path}?$deltatoken={Uri.EscapeDataString(state)}";
        }

        return page;
    }
}
