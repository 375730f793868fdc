// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: mail folders and messages of a user's mailbox (the same mailbox EWS serves): list, get, MIME ($value),
// attachments, delta (from the mailbox's change log), create folder, delete message, open extensions; the folders'
// delta; the mailbox id of the exchange settings and, by it, the export of items (their MIME) and the import
// session whose URL (on outlook.office365.com) makes an item from MIME.
using System.Text;
using System.Text.Json.Nodes;
using M365.Store;

namespace M365.Endpoints;

public static class GraphMailEndpoints
{
    public static void MapGraphMail(this GraphRouter graph)
    {
        graph.Get("users/{user}/settings/exchange", r => WithMailbox(r, m => r.Json(new JsonObject { ["primaryMailboxId"] = MailboxId(m) })));

        graph.Get("users/{user}/mailFolders/delta", r => WithMailbox(r, m => FolderDelta(r, m)));

        // Export and import of whole items (their MIME) by the mailbox id the exchange settings give.
        graph.Post("admin/exchange/mailboxes/{mailbox}/exportItems", async r =>
        {
            var body = await r.BodyAsync();
            var ids = (body.FirstOrDefault(p => string.Equals(p.Key, "itemIds", StringComparison.OrdinalIgnoreCase)).Value as JsonArray)
                ?? throw new GraphException(400, "ErrorInvalidRequest", "itemIds is required.");
            await WithAdminMailbox(r, m => r.Json(new JsonObject
            {
                ["value"] = new JsonArray(ids.Select(id => (JsonNode)(m.Item((string)id) is { } item
                    ? new JsonObject { ["itemId"] = (string)id, ["changeKey"] = ChangeKey(item), ["data"] = Convert.ToBase64String(item.Mime ?? MimeParts.ForEvent(item, m.Owner.Mail)) }
                    : new JsonObject { ["itemId"] = (string)id, ["error"] = new JsonObject { ["code"] = "ErrorItemNotFound", ["message"] = "The specified object was not found in the store." } })).ToArray()),
            }));
        });

        graph.Post("admin/exchange/mailboxes/{mailbox}/createImportSession", r => WithAdminMailbox(r, m =>
        {
            var session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            lock (ImportSessions)
            {
                ImportSessions[session] = (m, expires);
            }

            return r.Json(new JsonObject
            {
                ["importUrl"] = $"https://outlook.office365.com/api/beta/importItem?authtoken={session}",
                ["expirationDateTime"] = GraphEndpoints.Date(expires),
            });
        }));

        graph.Post("users/{user}/messages/{message}/extensions", async r =>
        {
            var body = await r.BodyAsync();
            await WithMailbox(r, m =>
            {
                var item = MessageOf(m, r["message"]);
                item.Extensions[(string)body["extensionName"] ?? string.Empty] = body;
                return r.Json(body, 201);
            });
        });

        graph.Get("users/{user}/mailFolders", r => WithMailbox(r, m =>
        {
            var root = m.Folders[m.WellKnown["MsgFolderRoot"]];
            // This stub lists hidden folders as well and ignores includeHiddenFolders. Real Graph
            // leaves hidden folders out of this list unless that option is true.
            var folders = m.Children(root.Id).Where(IsMailFolder).Select(f => Folder(m, f)).ToList();
            return r.Json(r.Page(folders, $"users('{r["user"]}')/mailFolders"));
        }));

        graph.Get("users/{user}/mailFolders/{folder}", r => WithMailbox(r, m => r.Json(r.Select(Folder(m, FolderOf(m, r["folder"]))))));

        graph.Get("users/{user}/mailFolders/{folder}/childFolders", r => WithMailbox(r, m =>
        {
            var parent = FolderOf(m, r["folder"]);
            var folders = m.Children(parent.Id).Where(IsMailFolder).Select(f => Folder(m, f)).ToList();
            return r.Json(r.Page(folders, $"users('{r["user"]}')/mailFolders('{r["folder"]}')/childFolders"));
        }));

        graph.Post("users/{user}/mailFolders/{folder}/childFolders", async r =>
        {
            var body = await r.BodyAsync();
            var name = (string)body["displayName"] ?? throw new GraphException(400, "ErrorInvalidRequest", "displayName is required.");
            await WithMailbox(r, m =>
            {
                var parent = FolderOf(m, r["folder"]);
                if (m.Children(parent.Id).Any(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new GraphException(409, "ErrorFolderExists", "A folder with the specified name already exists.");
                }

                return r.Json(Folder(m, m.CreateFolder(parent.Id, name, "IPF.Note")), 201);
            });
        });

        graph.Get("users/{user}/mailFolders/{folder}/messages", r => WithMailbox(r, m =>
        {
            var folder = FolderOf(m, r["folder"]);
            var messages = m.ItemsIn(folder.Id).Where(IsMessage).OrderByDescending(i => i.Received).Select(i => Message(m, i)).ToList();
            return r.Json(r.Page(messages, $"users('{r["user"]}')/mailFolders('{r["folder"]}')/messages"));
        }));

        graph.Get("users/{user}/mailFolders/{folder}/messages/delta", r => WithMailbox(r, m => Delta(r, m, FolderOf(m, r["folder"]))));

        graph.Get("users/{user}/messages/{message}", r => WithMailbox(r, m => r.Json(r.Select(Message(m, MessageOf(m, r["message"]))))));
        graph.Get("users/{user}/mailFolders/{folder}/messages/{message}", r => WithMailbox(r, m => r.Json(r.Select(Message(m, MessageOf(m, r["message"]))))));

        graph.Get("users/{user}/messages/{message}/$value", r => WithMailbox(r, m =>
        {
            var item = MessageOf(m, r["message"]);
            return r.Bytes(item.Mime ?? MimeParts.ForEvent(item, m.Owner.Mail), "text/plain");
        }));

        graph.Get("users/{user}/messages/{message}/attachments", r => WithMailbox(r, m =>
        {
            var item = MessageOf(m, r["message"]);
            var attachments = item.Attachments.Select(a => Attachment(a, includeContent: true)).ToList();
            return r.Json(r.Page(attachments, $"users('{r["user"]}')/messages('{r["message"]}')/attachments"));
        }));

        graph.Delete("users/{user}/messages/{message}", r => WithMailbox(r, m =>
        {
            // Graph moves a deleted message to Deleted Items (and deletes it from there).
            var item = MessageOf(m, r["message"]);
            var deleted = m.WellKnown["DeletedItems"];
            if (item.FolderId == deleted)
            {
                m.DeleteItem(item);
            }
            else
            {
                m.MoveItem(item, deleted);
            }

            return r.NoContent();
        }));
    }

    private static readonly Dictionary<string, (Mailbox Mailbox, DateTimeOffset Expires)> ImportSessions = new();

    /// <summary>The id by which the export and import calls name a mailbox.</summary>
    public static string MailboxId(Mailbox mailbox) => "MBX:" + mailbox.Owner.Id;

    private static Task WithAdminMailbox(GraphRequest r, Func<Mailbox, Task> action)
    {
        lock (r.Store.Gate)
        {
            var mailbox = r.Store.Users.Select(u => u.Mailbox).FirstOrDefault(m => m != null && MailboxId(m) == r["mailbox"])
                ?? throw new GraphException(404, "ErrorMailboxNotFound", "The mailbox was not found.");
            return action(mailbox);
        }
    }

    /// <summary>
    /// The import URL of a session (no bearer token: the session is in the URL): {folderId, data (base64 MIME),
    /// mode "create"} makes a new item in the folder -> {itemId, changeKey}.
    /// </summary>
    public static void MapMailImport(this WebApplication app, TenantStore store)
    {
        app.MapPost("/api/beta/importItem", async (HttpContext http) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
            string Field(string name) => (string)body.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            lock (store.Gate)
            {
                (Mailbox Mailbox, DateTimeOffset Expires) session;
                lock (ImportSessions)
                {
                    if (!ImportSessions.TryGetValue(http.Request.Query["authtoken"].ToString(), out session) || session.Expires < DateTimeOffset.UtcNow)
                    {
                        return Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "The import session is not valid." } }, statusCode: 401);
                    }
                }

                var folder = session.Mailbox.Folder(Field("folderId"));
                byte[] mime;
                try
                {
                    mime = Convert.FromBase64String(Field("data") ?? string.Empty);
                    MimeParts.Parse(mime);
                }
                catch (Exception e) when (e is FormatException or StoreException)
                {
                    return Results.Json(new { error = new { code = "ErrorInvalidRequest", message = "The item data is not valid." } }, statusCode: 400);
                }

                if (folder == null || Field("mode") != "create")
                {
                    return Results.Json(new { error = new { code = "ErrorInvalidRequest", message = "A known folderId and mode 'create' are required." } }, statusCode: 400);
                }

                var item = session.Mailbox.AddItem(folder.Id, ItemKind.Message, i =>
                {
                    MimeParts.Apply(i, mime);
                    i.Created = DateTimeOffset.UtcNow;
                    i.Modified = i.Created;
                });
                return Results.Json(new { itemId = item.Id, changeKey = ChangeKey(item) });
            }
        }).RequireHost("outlook.office365.com");
    }

    /// <summary>Runs the action on the user's mailbox under the store lock; a user without one gives Graph's error.</summary>
    public static Task WithMailbox(GraphRequest r, Func<Mailbox, Task> action)
    {
        lock (r.Store.Gate)
        {
            var user = r.Store.FindUser(r["user"]) ?? throw GraphUsersEndpoints.NotFound(r["user"]);
            if (user.Mailbox == null)
            {
                throw new GraphException(404, "MailboxNotEnabledForRESTAPI", "The mailbox is either inactive, soft-deleted, or is hosted on-premise.");
            }

            return action(user.Mailbox);
        }
    }

    public static MailFolder FolderOf(Mailbox mailbox, string idOrName) =>
        mailbox.Folder(idOrName) ?? throw new GraphException(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    public static MailItem MessageOf(Mailbox mailbox, string id) =>
        mailbox.Item(id) ?? throw new GraphException(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    private static bool IsMailFolder(MailFolder f) => f.FolderClass == null || f.FolderClass.StartsWith("IPF.Note", StringComparison.Ordinal);

    private static bool IsMessage(MailItem i) => i.Kind is ItemKind.Message or ItemKind.MeetingRequest or ItemKind.MeetingCancellation or ItemKind.MeetingResponse;

    public static JsonObject Folder(Mailbox mailbox, MailFolder folder)
    {
        var items = mailbox.ItemsIn(folder.Id).ToList();
        return new JsonObject
        {
            ["id"] = Ids.ToGraph(folder.Id),
            ["displayName"] = folder.DisplayName,
            ["parentFolderId"] = Ids.ToGraph(folder.ParentId),
            ["childFolderCount"] = mailbox.Children(folder.Id).Count(),
            ["unreadItemCount"] = items.Count(i => !i.IsRead),
            ["totalItemCount"] = items.Count,
            ["sizeInBytes"] = items.Sum(i => (long)i.Size),
            ["isHidden"] = folder.Extended.ContainsKey((Mailbox.HiddenTag, "Boolean")),
        };
    }

    public static JsonObject Message(Mailbox mailbox, MailItem item)
    {
        // The body always keeps its stored type and content here, because this stub ignores the
        // Prefer: outlook.body-content-type header, which real Graph uses to convert the body to
        // text or HTML.
        var preview = System.Text.RegularExpressions.Regex.Replace(item.Body ?? string.Empty, "<[^>]*>", " ");
        preview = System.Text.RegularExpressions.Regex.Replace(preview, @"\s+", " ").Trim();
        // Several properties are fixed in this stub, unlike Graph, which reports each message's
        // own values. Categories and replyTo are always empty, importance is always "normal", the
        // flag is always notFlagged, and both receipt requests are always false.
        return new JsonObject
        {
            ["@odata.type"] = item.Kind == ItemKind.Message ? "#microsoft.graph.message" : "#microsoft.graph.eventMessage",
            ["@odata.etag"] = $"W/\"{ChangeKey(item)}\"",
            ["id"] = Ids.ToGraph(item.Id),
            ["createdDateTime"] = GraphEndpoints.Date(item.Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(item.Modified),
            ["changeKey"] = ChangeKey(item),
            ["categories"] = new JsonArray(),
            ["receivedDateTime"] = GraphEndpoints.Date(item.Received),
            ["sentDateTime"] = GraphEndpoints.Date(item.Sent),
            ["hasAttachments"] = item.HasAttachments,
            ["internetMessageId"] = item.InternetMessageId,
            ["subject"] = item.Subject,
            ["bodyPreview"] = preview.Length > 255 ? preview.Substring(0, 255) : preview,
            ["importance"] = "normal",
            ["parentFolderId"] = Ids.ToGraph(item.FolderId),
            ["conversationId"] = Ids.ToGraph(Ids.Exchange("conversation:" + (item.Subject ?? string.Empty).Replace("RE: ", string.Empty).Replace("FW: ", string.Empty))),
            ["isDeliveryReceiptRequested"] = false,
            ["isReadReceiptRequested"] = false,
            ["isRead"] = item.IsRead,
            ["isDraft"] = item.FolderId == mailbox.WellKnown["Drafts"],
            ["webLink"] = $"https://outlook.office365.com/owa/?ItemID={Uri.EscapeDataString(item.Id)}&exvsurl=1&viewmodel=ReadMessageItem",
            ["body"] = new JsonObject { ["contentType"] = item.BodyType == "HTML" ? "html" : "text", ["content"] = item.Body },
            ["sender"] = item.From?.ToGraph(),
            ["from"] = item.From?.ToGraph(),
            ["toRecipients"] = new JsonArray(item.To.Select(t => (JsonNode)t.ToGraph()).ToArray()),
            ["ccRecipients"] = new JsonArray(item.Cc.Select(t => (JsonNode)t.ToGraph()).ToArray()),
            ["bccRecipients"] = new JsonArray(item.Bcc.Select(t => (JsonNode)t.ToGraph()).ToArray()),
            ["replyTo"] = new JsonArray(),
            ["flag"] = new JsonObject { ["flagStatus"] = "notFlagged" },
            ["extensions"] = new JsonArray(item.Extensions.Values.Select(e => (JsonNode)e.DeepClone()).ToArray()),
        };
    }

    public static JsonObject Attachment(AttachmentEntry attachment, bool includeContent)
    {
        var result = new JsonObject
        {
            ["@odata.type"] = attachment.Kind switch
            {
                "Item" => "#microsoft.graph.itemAttachment",
                "Reference" => "#microsoft.graph.referenceAttachment",
                _ => "#microsoft.graph.fileAttachment",
            },
            ["id"] = Ids.ToGraph(Convert.ToBase64String(Encoding.UTF8.GetBytes(attachment.Id))),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(attachment.Modified),
            ["name"] = attachment.Name,
            ["contentType"] = attachment.ContentType,
            ["size"] = attachment.Content.Length,
            ["isInline"] = attachment.IsInline,
            ["contentId"] = attachment.ContentId,
        };
        if (includeContent && attachment.Kind == "File")
        {
            result["contentBytes"] = Convert.ToBase64String(attachment.Content);
        }

        return result;
    }

    public static string ChangeKey(MailItem item) => Convert.ToBase64String(Encoding.UTF8.GetBytes($"CQAAAB{item.ChangedSeq:D8}")).TrimEnd('=');

    /// <summary>The mail folders below the root, then only those changed after the delta token (deleted ones as @removed).</summary>
    private static Task FolderDelta(GraphRequest r, Mailbox mailbox)
    {
        var rootId = mailbox.WellKnown["MsgFolderRoot"];
        var token = r.Query("deltatoken");
        long since;
        try
        {
            since = string.IsNullOrEmpty(token) ? 0 : mailbox.ReadSyncState(Encoding.UTF8.GetString(Convert.FromBase64String(token)), "graph-folders", rootId);
        }
        catch (Exception e) when (e is StoreException or FormatException)
        {
            throw new GraphException(410, "SyncStateNotFound", "The sync state generation is not valid.");
        }

        var changes = mailbox.FolderChanges(rootId, since)
            .Where(c => c.Folder == null || IsMailFolder(c.Folder))
            .Select(c => c.Folder != null
                ? Folder(mailbox, c.Folder)
                : new JsonObject { ["id"] = Ids.ToGraph(c.Id), ["@removed"] = new JsonObject { ["reason"] = "deleted" } })
            .ToList();
        var page = r.Page(changes, "Collection(mailFolder)", defaultPageSize: 10);
        if (page["@odata.nextLink"] == null)
        {
            var state = mailbox.SyncState("graph-folders", rootId, mailbox.Seq);
            page["@odata.deltaLink"] =
                $"{r.BaseUrl}/users/{Uri.EscapeDataString(r["user"])}/mailFolders/delta?$deltatoken={Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(state)))}";
        }

        return r.Json(page);
    }

    /// <summary>Messages of a folder, then only what changed after the delta token (deleted ones as @removed).</summary>
    private static Task Delta(GraphRequest r, Mailbox mailbox, MailFolder folder)
    {
        var token = r.Query("deltatoken");
        long since;
        try
        {
            since = string.IsNullOrEmpty(token) ? 0 : mailbox.ReadSyncState(Encoding.UTF8.GetString(Convert.FromBase64String(token)), "graph-messages", folder.Id);
        }
        catch (Exception e) when (e is StoreException or FormatException)
        {
            throw new GraphException(410, "SyncStateNotFound", "The sync state generation is not valid.");
        }

        var changes = mailbox.ItemChanges(folder.Id, since)
            .Where(c => c.Item == null || IsMessage(c.Item))
            .Select(c => c.Item != null
                ? Message(mailbox, c.Item)
                : new JsonObject { ["@odata.type"] = "#microsoft.graph.message", ["id"] = Ids.ToGraph(c.Id), ["@removed"] = new JsonObject { ["reason"] = "deleted" } })
            .ToList();
        var page = r.Page(changes, "Collection(message)", defaultPageSize: 10);
        if (page["@odata.nextLink"] == null)
        {
            var state = mailbox.SyncState("graph-messages", folder.Id, mailbox.Seq);
            page["@odata.deltaLink"] =
                $"{r.BaseUrl}/users/{Uri.EscapeDataString(r["user"])}/mailFolders/{Uri.EscapeDataString(r["folder"])}/messages/delta?$deltatoken={Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(state)))}";
        }

        return r.Json(page);
    }
}
