// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: mail folders and messages of a user's mailbox (the same mailbox EWS serves): list, get, MIME ($value),
// attachments, delta (from the mailbox's change log), create folder, delete message.
using System.Text;
using System.Text.Json.Nodes;
using M365.Store;

namespace M365.Endpoints;

public static class GraphMailEndpoints
{
    public static void MapGraphMail(this GraphRouter graph)
    {
        graph.Get("users/{user}/mailFolders", r => WithMailbox(r, m =>
        {
            var root = m.Folders[m.WellKnown["MsgFolderRoot"]];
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
        var preview = System.Text.RegularExpressions.Regex.Replace(item.Body ?? string.Empty, "<[^>]*>", " ");
        preview = System.Text.RegularExpressions.Regex.Replace(preview, @"\s+", " ").Trim();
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
