// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Exchange Web Services for the replacement library stubs/Microsoft.Exchange.WebServices (not SOAP): the same
// mailboxes Graph serves. The wire, chosen by the two sides:
//
//   POST https://outlook.office365.com/EWS/Exchange.asmx
//   Authorization: Bearer <token of this stand-in, audience https://outlook.office365.com>
//   Content-Type: application/json
//   { "operation": "<name>", "impersonatedSmtp": "<mailbox acted as>", ...fields below }
//
//   200 { "responses": [ { "result": "Success" | "Error", "errorCode": "<ServiceError>", "errorMessage": "...", ...payload } ] }
//   401 bad or missing token; 500 { "errorCode", "errorMessage" } the request as a whole failed (e.g. no such mailbox);
//   503 { "errorCode": "ErrorServerBusy", "backOffMilliseconds": n } throttled (settings.ewsBusyEvery in the tenant file).
//
//   ids: item and folder ids are strings (the EWS form of the ids Graph shows with '_' and '-');
//        a folder id is { "id": "..." } or { "wellKnown": "Inbox", "mailbox": "<smtp or null>" }.
//   propertySet: { "base": "IdOnly" | "FirstClassProperties", "props": ["Subject", ...], "extended": [{ "tag": 3591, "type": "Integer" }] }
//        FirstClassProperties is every property below except MimeContent and ExtendedProperties; Id always comes.
//   item:   { "type": "EmailMessage" | "MeetingRequest" | "MeetingCancellation" | "MeetingResponse" | "Appointment" | "ContactGroup" | "Item",
//             "props": { Id, ParentFolderId, ItemClass, Subject, DateTimeReceived, DateTimeSent, DateTimeCreated, LastModifiedTime (ISO UTC),
//                        LastModifiedName, Size, HasAttachments, IsUnmodified, DisplayTo, Body { bodyType, text },
//                        MimeContent { charset, content (base64) }, From { name, address }, ToRecipients / CcRecipients /
//                        BccRecipients [address], Attachments [{ kind, id, name, contentType, contentId, isInline, size, content? }],
//                        RequiredAttendees / OptionalAttendees / Resources [address], DisplayName, Members [address],
//                        ExtendedProperties [{ tag, type, value }] } }
//   folder: { "type": "Folder", "props": { Id, ParentFolderId, DisplayName, FolderClass, TotalCount, WellKnownFolderName, ExtendedProperties } }
//   a collection written back is { "mode": "Append" | "Replace", "values": [...] }.
//
//   operations and their fields -> payload of each response:
//   GetFolder { folderIds, propertySet } -> { folder }                 FindFolder { parentFolderId, traversal, offset, maxEntries, filter, propertySet } -> { folders, moreAvailable, totalCount }
//   GetItem { itemIds, propertySet } -> { item } per id                 FindItem { parentFolderId, offset, maxEntries, filter, propertySet } -> { items, moreAvailable, totalCount }
//   CreateItem { savedItemFolderId, item } -> { item }                  UpdateItem { itemId, item (changed props), conflictResolution } -> { item }
//   DeleteItem { itemIds, deleteMode } -> {} per id                     CreateFolder { parentFolderId, folder } -> { folder }
//   SyncFolderHierarchy { syncFolderId (null: the mailbox root), propertySet, syncState } -> { changes [{ changeType, folderId, folder }], syncState, moreChangesAvailable }
//   SyncFolderItems { syncFolderId, propertySet, ignore, maxChanges, scope, syncState } -> { changes [{ changeType, itemId, item }], syncState, moreChangesAvailable }
//   ExpandDL { itemId } -> { members }
//   filter: { "op": "IsEqualTo", "property": "<name>" | { tag, type }, "value": ... } or { "op": "And", "filters": [...] }.
// A sync state covers one folder of one mailbox of this run; another gives ErrorInvalidSyncStateData.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using M365.Store;
using MimeKit;

namespace M365.Endpoints;

public static class EwsEndpoints
{
    private static long _requests;

    private static readonly string[] CommonFirstClass =
    [
        "Id", "ParentFolderId", "ItemClass", "Subject", "DateTimeReceived", "DateTimeSent", "DateTimeCreated", "LastModifiedTime",
        "LastModifiedName", "Size", "HasAttachments", "Attachments", "IsUnmodified", "DisplayTo", "Body",
    ];

    private static readonly string[] MessageFirstClass = ["From", "ToRecipients", "CcRecipients", "BccRecipients"];
    private static readonly string[] AppointmentFirstClass = ["RequiredAttendees", "OptionalAttendees", "Resources"];
    private static readonly string[] GroupFirstClass = ["DisplayName", "Members"];
    /// <summary>
    /// First-class folder reads here carry only these properties, so they lack UnreadCount and
    /// ChildFolderCount, which Exchange includes in a folder's first-class set.
    /// </summary>
    private static readonly string[] FolderFirstClass = ["Id", "ParentFolderId", "DisplayName", "FolderClass", "TotalCount", "WellKnownFolderName"];

    public static void MapEws(this WebApplication app, TenantStore store, TokenService tokens)
    {
        app.MapPost("/EWS/Exchange.asmx", (HttpContext http) => HandleAsync(http, store, tokens)).RequireHost("outlook.office365.com");
    }

    private static async Task HandleAsync(HttpContext http, TenantStore store, TokenService tokens)
    {
        if (tokens.Validate(http, out var error, TokenService.ExchangeAudience, TokenService.ExchangeAppId) == null)
        {
            http.Response.StatusCode = 401;
            http.Response.Headers.WWWAuthenticate = "Bearer client_id=\"00000002-0000-0ff1-ce00-000000000000\", trusted_issuers=\"00000001-0000-0000-c000-000000000000@*\", error=\"invalid_token\"";
            http.Response.Headers["x-ms-diagnostics"] = $"2000001;reason=\"{error}\";error_category=\"invalid_token\"";
            return;
        }

        JsonObject request;
        try
        {
            request = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? throw new JsonException("not an object");
        }
        catch (JsonException e)
        {
            await Write(http, 500, new JsonObject { ["errorCode"] = "ErrorInvalidRequest", ["errorMessage"] = "The request is invalid. " + e.Message });
            return;
        }

        var operation = (string)request["operation"];
        // Busy answers come on every EwsBusyEvery-th request, counted over all callers and
        // mailboxes, with a fixed 500 ms back-off. Exchange instead throttles by each caller's
        // budget.
        if (store.EwsBusyEvery > 0 && Interlocked.Increment(ref _requests) % store.EwsBusyEvery == 0)
        {
            await Write(http, 503, new JsonObject
            {
                ["errorCode"] = "ErrorServerBusy",
                ["errorMessage"] = "The server cannot service this request right now. Try again later.",
                ["backOffMilliseconds"] = 500,
            });
            return;
        }

        JsonArray responses;
        lock (store.Gate)
        {
            var smtp = (string)request["impersonatedSmtp"];
            if (string.IsNullOrEmpty(smtp))
            {
                responses = null;
                error = "ExchangeImpersonation SOAP header must be present for this type of OAuth token.";
            }
            else
            {
                var mailbox = store.FindUser(smtp)?.Mailbox;
                if (mailbox == null)
                {
                    responses = null;
                    error = $"The SMTP address has no mailbox associated with it. ({smtp})";
                }
                else
                {
                    responses = Run(store, mailbox, operation, request);
                }
            }
        }

        if (responses == null)
        {
            var code = error!.StartsWith("ExchangeImpersonation", StringComparison.Ordinal) ? "ErrorInvalidRequest" : "ErrorNonExistentMailbox";
            await Write(http, 500, new JsonObject { ["errorCode"] = code, ["errorMessage"] = error });
            return;
        }

        await Write(http, 200, new JsonObject { ["responses"] = responses });
    }

    private static Task Write(HttpContext http, int status, JsonObject body)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json; charset=utf-8";
        return http.Response.WriteAsync(body.ToJsonString());
    }

    private static JsonArray Run(TenantStore store, Mailbox mailbox, string operation, JsonObject request)
    {
        try
        {
            return operation switch
            {
                "GetFolder" => Each(request["folderIds"], id => new JsonObject { ["folder"] = FolderWire(mailbox, ResolveFolder(store, mailbox, id), PropSet.Read(request["propertySet"])) }),
                "FindFolder" => One(FindFolder(store, mailbox, request)),
                "GetItem" => Each(request["itemIds"], id => new JsonObject { ["item"] = ItemWire(mailbox, ResolveItem(mailbox, (string)id), PropSet.Read(request["propertySet"])) }),
                "FindItem" => One(FindItem(store, mailbox, request)),
                "CreateItem" => One(CreateItem(store, mailbox, request)),
                "UpdateItem" => One(UpdateItem(mailbox, request)),
                "DeleteItem" => Each(request["itemIds"], id => DeleteItem(mailbox, (string)id, (string)request["deleteMode"])),
                "CreateFolder" => One(CreateFolder(store, mailbox, request)),
                "SyncFolderHierarchy" => One(SyncFolderHierarchy(store, mailbox, request)),
                "SyncFolderItems" => One(SyncFolderItems(store, mailbox, request)),
                "ExpandDL" => One(ExpandDL(mailbox, (string)request["itemId"])),
                _ => new JsonArray(Error("ErrorInvalidOperation", $"The operation '{operation}' is not served by the stand-in.")),
            };
        }
        catch (StoreException e)
        {
            return new JsonArray(Error(e.Code, e.Message));
        }
    }

    /// <summary>One response per id; an error of one id is its response.</summary>
    private static JsonArray Each(JsonNode ids, Func<JsonNode, JsonObject> action)
    {
        var responses = new JsonArray();
        foreach (var id in ids as JsonArray ?? new JsonArray())
        {
            try
            {
                var response = action(id!);
                response["result"] = "Success";
                response["errorCode"] = "NoError";
                responses.Add(response);
            }
            catch (StoreException e)
            {
                responses.Add(Error(e.Code, e.Message));
            }
        }

        return responses;
    }

    private static JsonArray One(JsonObject payload)
    {
        payload["result"] = "Success";
        payload["errorCode"] = "NoError";
        return new JsonArray(payload);
    }

    private static JsonObject Error(string code, string message) => new() { ["result"] = "Error", ["errorCode"] = code, ["errorMessage"] = message };

    // ---- Folders ----

    private static MailFolder ResolveFolder(TenantStore store, Mailbox mailbox, JsonNode wire)
    {
        if (wire is JsonValue text)
        {
            wire = new JsonObject { ["id"] = (string)text };
        }

        var id = (string)wire?["id"];
        if (id != null)
        {
            return mailbox.Folders.TryGetValue(id, out var folder)
                ? folder
                : throw new StoreException(IsIdForm(id) ? "ErrorFolderNotFound" : "ErrorInvalidIdMalformed",
                    IsIdForm(id) ? "The specified folder could not be found in the store." : "Id is malformed.");
        }

        var other = (string)wire?["mailbox"];
        if (other != null)
        {
            mailbox = store.FindUser(other)?.Mailbox ?? throw new StoreException("ErrorNonExistentMailbox", $"The SMTP address has no mailbox associated with it. ({other})");
        }

        var name = (string)wire?["wellKnown"];
        return name != null && mailbox.WellKnown.TryGetValue(name, out var wellKnownId)
            ? mailbox.Folders[wellKnownId]
            : throw new StoreException("ErrorFolderNotFound", "The specified folder could not be found in the store.");
    }

    private static bool IsIdForm(string id)
    {
        try
        {
            return Convert.FromBase64String(id).Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static JsonObject FolderWire(Mailbox mailbox, MailFolder folder, PropSet set)
    {
        var props = new JsonObject();
        foreach (var name in set.Names(FolderFirstClass))
        {
            switch (name)
            {
                case "Id": props[name] = folder.Id; break;
                case "ParentFolderId":
                    if (folder.ParentId != null)
                    {
                        props[name] = folder.ParentId;
                    }

                    break;
                case "DisplayName": props[name] = folder.DisplayName; break;
                case "FolderClass": props[name] = folder.FolderClass; break;
                case "TotalCount": props[name] = mailbox.ItemsIn(folder.Id).Count(); break;
                case "WellKnownFolderName": props[name] = folder.WellKnownName; break;
                case "ExtendedProperties": props[name] = Extended(folder.Extended.Select(e => (e.Key.Tag, e.Key.Type, e.Value))); break;
            }
        }

        if (set.Extended.Count > 0)
        {
            props["ExtendedProperties"] = Extended(set.Extended
                .Where(e => folder.Extended.ContainsKey(e))
                .Select(e => (e.Tag, e.Type, folder.Extended[e])));
        }

        return new JsonObject { ["type"] = "Folder", ["props"] = props };
    }

    private static JsonObject FindFolder(TenantStore store, Mailbox mailbox, JsonObject request)
    {
        var parent = ResolveFolder(store, mailbox, request["parentFolderId"]);
        mailbox = store.Users.Select(u => u.Mailbox).First(m => m != null && m.Folders.ContainsKey(parent.Id));
        var folders = ((string)request["traversal"] == "Deep" ? mailbox.Descendants(parent.Id) : mailbox.Children(parent.Id))
            .Where(f => Matches(request["filter"], name => FolderValue(mailbox, f, name), key => f.Extended.GetValueOrDefault(key)))
            .ToList();
        var offset = (int?)request["offset"] ?? 0;
        var max = (int?)request["maxEntries"] ?? int.MaxValue;
        var set = PropSet.Read(request["propertySet"]);
        var page = folders.Skip(offset).Take(max).Select(f => (JsonNode)FolderWire(mailbox, f, set)).ToArray();
        return new JsonObject
        {
            ["folders"] = new JsonArray(page),
            ["moreAvailable"] = offset + page.Length < folders.Count,
            ["totalCount"] = folders.Count,
        };
    }

    private static JsonNode FolderValue(Mailbox mailbox, MailFolder folder, string name) => name switch
    {
        "DisplayName" => folder.DisplayName,
        "FolderClass" => folder.FolderClass,
        "Id" => folder.Id,
        "WellKnownFolderName" => folder.WellKnownName,
        _ => null,
    };

    private static JsonObject CreateFolder(TenantStore store, Mailbox mailbox, JsonObject request)
    {
        var parent = ResolveFolder(store, mailbox, request["parentFolderId"]);
        var props = request["folder"]?["props"] as JsonObject ?? new JsonObject();
        var name = (string)props["DisplayName"];
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new StoreException("ErrorInvalidRequest", "The folder must have a display name.");
        }

        var folder = mailbox.CreateFolder(parent.Id, name, (string)props["FolderClass"]);
        return new JsonObject { ["folder"] = FolderWire(mailbox, folder, PropSet.IdOnly) };
    }

    // ---- Items ----

    private static MailItem ResolveItem(Mailbox mailbox, string id)
    {
        if (string.IsNullOrEmpty(id) || !IsIdForm(id))
        {
            throw new StoreException("ErrorInvalidIdMalformed", "Id is malformed.");
        }

        return mailbox.Items.TryGetValue(id, out var item) ? item : throw new StoreException("ErrorItemNotFound", "The specified object was not found in the store.");
    }

    private static string TypeOf(ItemKind kind) => kind switch
    {
        ItemKind.Message => "EmailMessage",
        ItemKind.MeetingRequest => "MeetingRequest",
        ItemKind.MeetingCancellation => "MeetingCancellation",
        ItemKind.MeetingResponse => "MeetingResponse",
        ItemKind.Event => "Appointment",
        ItemKind.ContactGroup => "ContactGroup",
        _ => "Item",
    };

    private static bool IsMessage(ItemKind kind) => kind is ItemKind.Message or ItemKind.MeetingRequest or ItemKind.MeetingCancellation or ItemKind.MeetingResponse;

    /// <summary>
    /// Only an appointment gets attendee properties here. In Exchange a meeting request also
    /// carries RequiredAttendees, OptionalAttendees and Resources.
    /// </summary>
    private static IEnumerable<string> FirstClass(MailItem item) => CommonFirstClass
        .Concat(IsMessage(item.Kind) ? MessageFirstClass : [])
        .Concat(item.Kind == ItemKind.Event ? AppointmentFirstClass : [])
        .Concat(item.Kind == ItemKind.ContactGroup ? GroupFirstClass : []);

    private static JsonObject ItemWire(Mailbox mailbox, MailItem item, PropSet set)
    {
        var props = new JsonObject();
        foreach (var name in set.Names(FirstClass(item).ToArray()))
        {
            var value = ItemValue(mailbox, item, name, out var applies);
            if (applies)
            {
                props[name] = value;
            }
        }

        if (set.Extended.Count > 0 || set.Props.Contains("ExtendedProperties"))
        {
            var all = set.Props.Contains("ExtendedProperties")
                ? item.Extended.Select(e => (e.Key.Tag, e.Key.Type, e.Value)).ToList()
                : new List<(int Tag, string Type, JsonNode Value)>();
            foreach (var (tag, type) in set.Extended)
            {
                var value = ExtendedValue(item, tag, type);
                if (value != null && !all.Any(a => a.Tag == tag && a.Type == type))
                {
                    all.Add((tag, type, value));
                }
            }

            props["ExtendedProperties"] = Extended(all);
        }

        return new JsonObject { ["type"] = TypeOf(item.Kind), ["props"] = props };
    }

    private static JsonNode ItemValue(Mailbox mailbox, MailItem item, string name, out bool applies)
    {
        applies = true;
        switch (name)
        {
            case "Id": return item.Id;
            case "ParentFolderId": return item.FolderId;
            case "ItemClass": return item.ItemClass;
            case "Subject": return item.Subject;
            case "DateTimeReceived": return Time(item.Received);
            case "DateTimeSent": return Time(item.Sent);
            case "DateTimeCreated": return Time(item.Created);
            case "LastModifiedTime": return Time(item.Modified);
            // This is always the mailbox owner's display name, whoever changed the item. Exchange
            // names the last modifier.
            case "LastModifiedName": return mailbox.Owner.DisplayName;
            case "Size": return item.Size;
            case "HasAttachments": return item.HasAttachments;
            case "IsUnmodified": return item.ChangedSeq == item.CreatedSeq;
            case "DisplayTo": return string.Join("; ", item.To.Select(t => t.Name ?? t.Address));
            case "Body": return new JsonObject { ["bodyType"] = item.BodyType, ["text"] = item.Body };
            case "MimeContent":
                if (item.Kind is ItemKind.Contact or ItemKind.ContactGroup)
                {
                    throw new StoreException("ErrorMimeContentConversionFailed", "Content conversion failed.");
                }

                return new JsonObject { ["charset"] = "UTF-8", ["content"] = Convert.ToBase64String(item.Mime ?? MimeParts.ForEvent(item, mailbox.Owner.Mail)) };
            case "Attachments":
                return new JsonArray(item.Attachments.Select(a => (JsonNode)new JsonObject
                {
                    ["kind"] = a.Kind,
                    ["id"] = a.Id,
                    ["name"] = a.Name,
                    ["contentType"] = a.ContentType,
                    ["contentId"] = a.ContentId,
                    ["isInline"] = a.IsInline,
                    ["size"] = a.Content.Length,
                }).ToArray());
        }

        if (IsMessage(item.Kind))
        {
            switch (name)
            {
                case "From": return item.From == null ? null : Address(item.From);
                case "ToRecipients": return Addresses(item.To);
                case "CcRecipients": return Addresses(item.Cc);
                case "BccRecipients": return Addresses(item.Bcc);
            }
        }

        if (item.Kind == ItemKind.Event && name is "RequiredAttendees" or "OptionalAttendees" or "Resources")
        {
            var type = name switch { "RequiredAttendees" => "required", "OptionalAttendees" => "optional", _ => "resource" };
            return Addresses(Attendees(item).Where(a => a.Type == type).Select(a => a.Recipient));
        }

        if (item.Kind == ItemKind.ContactGroup)
        {
            switch (name)
            {
                case "DisplayName": return item.Subject;
                case "Members": return Addresses(item.Members);
            }
        }

        applies = false;
        return null;
    }

    /// <summary>MAPI properties the agent asks for (its table in EWSProviderLegacy.BindToItems), made from the item.</summary>
    private static JsonNode ExtendedValue(MailItem item, int tag, string type)
    {
        if (item.Extended.TryGetValue((tag, type), out var stored))
        {
            return stored?.DeepClone();
        }

        string Subject(bool normalized) => normalized
            ? System.Text.RegularExpressions.Regex.Replace(item.Subject ?? string.Empty, @"^((RE|FW|FWD|AW|WG)\s*:\s*)+", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            : item.Subject;

        return (tag, type) switch
        {
            (0x0042, "String") => item.From?.Address,
            (0x0E1D, "String") => Subject(true),
            (0x0037, "String") => Subject(false),
            (0x1008, "String") => System.Text.RegularExpressions.Regex.Replace(item.Body ?? string.Empty, "<[^>]*>", string.Empty),
            (0x007D, "String") => item.Mime == null ? null : Headers(item.Mime),
            (0x1035, "String") => item.InternetMessageId,
            (0x0071, "String") => Convert.ToBase64String(Encoding.UTF8.GetBytes(Subject(true) ?? string.Empty)),
            (0x0E08, "Integer") => item.Size,
            (0x3FFA, "String") => string.Join("; ", item.To.Select(t => t.Name ?? t.Address)),
            (0x0C1A, "String") => item.From?.Name ?? item.From?.Address,
            (0x3FFD, "String") => string.Join("; ", item.Cc.Select(t => t.Name ?? t.Address)),
            (0x3FFE, "String") => string.Join("; ", item.Bcc.Select(t => t.Name ?? t.Address)),
            (0x0E07, "Integer") => item.IsRead ? 1 : 0,
            _ => null,
        };
    }

    private static string Headers(byte[] mime)
    {
        var message = MimeParts.Parse(mime);
        return string.Join("\r\n", message.Headers.Select(h => $"{h.Field}: {h.Value}"));
    }

    private static JsonArray Extended(IEnumerable<(int Tag, string Type, JsonNode Value)> values) =>
        new(values.Select(e => (JsonNode)new JsonObject { ["tag"] = e.Tag, ["type"] = e.Type, ["value"] = e.Value?.DeepClone() }).ToArray());

    private static JsonObject Address(Recipient r) => new() { ["name"] = r.Name, ["address"] = r.Address };

    private static JsonArray Addresses(IEnumerable<Recipient> list) => new(list.Select(r => (JsonNode)Address(r)).ToArray());

    private static string Time(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static JsonObject FindItem(TenantStore store, Mailbox mailbox, JsonObject request)
    {
        var folder = ResolveFolder(store, mailbox, request["parentFolderId"]);
        mailbox = store.Users.Select(u => u.Mailbox).First(m => m != null && m.Folders.ContainsKey(folder.Id));
        var items = mailbox.ItemsIn(folder.Id)
            .OrderByDescending(i => i.Received).ThenBy(i => i.CreatedSeq)
            .Where(i => Matches(request["filter"], name => ItemValue(mailbox, i, name, out _), key => ExtendedValue(i, key.Tag, key.Type)))
            .ToList();
        var offset = (int?)request["offset"] ?? 0;
        var max = (int?)request["maxEntries"] ?? int.MaxValue;
        var set = PropSet.Read(request["propertySet"]);
        if (set.Props.Contains("MimeContent"))
        {
            throw new StoreException("ErrorInvalidPropertyRequest", "MimeContent can't be asked for in FindItem.");
        }

        // FindItem results here carry Body and Attachments whenever the set names them or the base
        // is FirstClassProperties. Exchange's FindItem returns neither.
        var page = items.Skip(offset).Take(max).Select(i => (JsonNode)ItemWire(mailbox, i, set)).ToArray();
        return new JsonObject
        {
            ["items"] = new JsonArray(page),
            ["moreAvailable"] = offset + page.Length < items.Count,
            ["totalCount"] = items.Count,
        };
    }

    private static JsonObject CreateItem(TenantStore store, Mailbox mailbox, JsonObject request)
    {
        var folder = ResolveFolder(store, mailbox, request["savedItemFolderId"]);
        var type = (string)request["item"]?["type"] ?? "EmailMessage";
        var props = request["item"]?["props"] as JsonObject ?? new JsonObject();
        var kind = type switch
        {
            "MeetingRequest" => ItemKind.MeetingRequest,
            "MeetingCancellation" => ItemKind.MeetingCancellation,
            "MeetingResponse" => ItemKind.MeetingResponse,
            "Appointment" => ItemKind.Event,
            "ContactGroup" => ItemKind.ContactGroup,
            _ => ItemKind.Message,
        };
        byte[] mime = props["MimeContent"] is JsonObject m ? Convert.FromBase64String((string)m["content"] ?? string.Empty) : null;
        if (mime != null)
        {
            MimeParts.Parse(mime); // refuse bad MIME before anything is stored
        }

        var item = mailbox.AddItem(folder.Id, kind, i =>
        {
            if (mime != null)
            {
                MimeParts.Apply(i, mime);
                i.Created = DateTimeOffset.UtcNow;
                i.Modified = i.Created;
            }

            if (kind == ItemKind.Event)
            {
                i.Graph = new JsonObject { ["subject"] = i.Subject, ["attendees"] = new JsonArray() };
            }

            Apply(mailbox, i, props, creating: true);
        });
        return new JsonObject { ["item"] = ItemWire(mailbox, item, new PropSet("IdOnly", ["ParentFolderId"], [])) };
    }

    /// <summary>
    /// The conflictResolution field is not read and no change key is checked, so an update always
    /// overwrites. In Exchange, NeverOverwrite against a stale change key fails with a conflict
    /// error.
    /// </summary>
    private static JsonObject UpdateItem(Mailbox mailbox, JsonObject request)
    {
        var item = ResolveItem(mailbox, (string)request["itemId"]);
        var props = request["item"]?["props"] as JsonObject ?? new JsonObject();
        if (props["MimeContent"] is JsonObject m)
        {
            var mime = Convert.FromBase64String((string)m["content"] ?? string.Empty);
            MimeParts.Apply(item, mime, keepReceived: true);
        }

        Apply(mailbox, item, props, creating: false);
        mailbox.Touch(item);
        return new JsonObject { ["item"] = ItemWire(mailbox, item, new PropSet("IdOnly", ["ParentFolderId"], [])) };
    }

    /// <summary>Writes the properties (other than MimeContent) a create or an update carries.</summary>
    private static void Apply(Mailbox mailbox, MailItem item, JsonObject props, bool creating)
    {
        foreach (var (name, value) in props)
        {
            switch (name)
            {
                case "MimeContent":
                    break;
                case "Body":
                    item.Body = (string)value?["text"] ?? string.Empty;
                    item.BodyType = (string)value?["bodyType"] ?? "HTML";
                    if (item.Graph != null && item.Kind == ItemKind.Event)
                    {
                        item.Graph["body"] = new JsonObject { ["contentType"] = item.BodyType == "HTML" ? "html" : "text", ["content"] = item.Body };
                    }

                    break;
                case "DisplayName":
                    item.Subject = (string)value;
                    break;
                case "Members":
                    item.Members = Merge(item.Members, value, r => r.Address);
                    break;
                case "RequiredAttendees":
                case "OptionalAttendees":
                case "Resources":
                    SetAttendees(item, name switch { "RequiredAttendees" => "required", "OptionalAttendees" => "optional", _ => "resource" }, value);
                    break;
                case "Attachments":
                    SetAttachments(item, value);
                    break;
                case "ExtendedProperties":
                    foreach (var e in (value?["values"] as JsonArray ?? value as JsonArray ?? new JsonArray()))
                    {
                        item.Extended[((int)e!["tag"], (string)e["type"])] = e["value"]?.DeepClone();
                        if ((int)e["tag"] == 0x0E07 && (string)e["type"] == "Integer")
                        {
                            item.IsRead = ((long)e["value"] & 1) == 1;
                        }
                    }

                    break;
                // Subject, From, the recipient lists and every other property not handled above
                // are refused here. In Exchange a create or update can set writable properties
                // such as Subject and ToRecipients.
                default:
                    throw new StoreException("ErrorInvalidPropertySet", $"The property {name} can't be set by the stand-in.");
            }
        }
    }

    private static List<Recipient> Merge(List<Recipient> current, JsonNode change, Func<Recipient, string> key)
    {
        var values = (change?["values"] as JsonArray ?? new JsonArray()).Select(v => new Recipient((string)v!["name"], (string)v["address"])).ToList();
        if ((string)change?["mode"] == "Append")
        {
            return current.Concat(values.Where(v => !current.Any(c => string.Equals(key(c), key(v), StringComparison.OrdinalIgnoreCase)))).ToList();
        }

        return values;
    }

    private static List<(string Type, Recipient Recipient)> Attendees(MailItem item) =>
        (item.Graph?["attendees"] as JsonArray ?? new JsonArray())
        .Select(a => (((string)a!["type"] ?? "required").ToLowerInvariant(), new Recipient((string)a["emailAddress"]?["name"], (string)a["emailAddress"]?["address"])))
        .ToList();

    private static void SetAttendees(MailItem item, string type, JsonNode change)
    {
        if (item.Kind != ItemKind.Event)
        {
            throw new StoreException("ErrorInvalidPropertySet", "Attendees can be set on appointments only.");
        }

        var all = Attendees(item);
        var ofType = Merge(all.Where(a => a.Type == type).Select(a => a.Recipient).ToList(), change, r => r.Address);
        var result = all.Where(a => a.Type != type).Concat(ofType.Select(r => (type, r)));
        item.Graph ??= new JsonObject();
        item.Graph["attendees"] = new JsonArray(result.Select(a => (JsonNode)new JsonObject
        {
            ["type"] = a.Item1,
            ["status"] = new JsonObject { ["response"] = "none", ["time"] = "0001-01-01T00:00:00Z" },
            ["emailAddress"] = new JsonObject { ["name"] = a.Item2.Name ?? a.Item2.Address, ["address"] = a.Item2.Address },
        }).ToArray());
    }

    /// <summary>Replace keeps the listed attachments (by id) and adds the new ones; Append adds the new ones.</summary>
    private static void SetAttachments(MailItem item, JsonNode change)
    {
        var values = change?["values"] as JsonArray ?? new JsonArray();
        var kept = (string)change?["mode"] == "Append"
            ? item.Attachments.ToList()
            : item.Attachments.Where(a => values.Any(v => (string)v!["id"] == a.Id)).ToList();
        foreach (var v in values.Where(v => (string)v!["id"] == null))
        {
            if ((string)v!["content"] == null)
            {
                throw new StoreException("ErrorInvalidRequest", "A new attachment must carry its content.");
            }

            kept.Add(new AttachmentEntry
            {
                Id = $"{item.Id}:{Guid.NewGuid():N}",
                Kind = (string)v["kind"] ?? "File",
                Name = (string)v["name"],
                ContentType = (string)v["contentType"] ?? "application/octet-stream",
                ContentId = (string)v["contentId"],
                IsInline = (bool?)v["isInline"] ?? false,
                Content = Convert.FromBase64String((string)v["content"]),
                Modified = DateTimeOffset.UtcNow,
            });
        }

        item.Attachments = kept;
        if (item.Mime != null)
        {
            // The MIME of a message holds its attachments: write them into it.
            var message = MimeParts.Parse(item.Mime);
            var builder = new BodyBuilder { HtmlBody = message.HtmlBody, TextBody = message.TextBody };
            foreach (var a in kept)
            {
                var part = builder.Attachments.Add(a.Name ?? "attachment", a.Content, ContentType.Parse(a.ContentType ?? "application/octet-stream"));
                if (a.IsInline)
                {
                    part.ContentDisposition = new ContentDisposition(ContentDisposition.Inline);
                    part.ContentId = a.ContentId;
                }
            }

            message.Body = builder.ToMessageBody();
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            var received = item.Received;
            MimeParts.Apply(item, stream.ToArray(), keepReceived: true);
            item.Received = received;
        }
    }

    private static JsonObject DeleteItem(Mailbox mailbox, string id, string mode)
    {
        var item = ResolveItem(mailbox, id);
        // Any mode other than HardDelete moves the item into Deleted Items, and any mode removes
        // an item already there. In Exchange, SoftDelete moves the item to the recoverable items
        // folder, not to Deleted Items.
        if (mode == "HardDelete" || item.FolderId == mailbox.WellKnown["DeletedItems"])
        {
            mailbox.DeleteItem(item);
        }
        else
        {
            mailbox.MoveItem(item, mailbox.WellKnown["DeletedItems"]);
        }

        return new JsonObject();
    }

    private static JsonObject ExpandDL(Mailbox mailbox, string id)
    {
        var item = ResolveItem(mailbox, id);
        if (item.Kind != ItemKind.ContactGroup)
        {
            throw new StoreException("ErrorNameResolutionNoResults", "No results were found.");
        }

        return new JsonObject { ["members"] = Addresses(item.Members) };
    }

    // ---- Synchronization ----

    private static JsonObject SyncFolderHierarchy(TenantStore store, Mailbox mailbox, JsonObject request)
    {
        var root = request["syncFolderId"] == null ? mailbox.Folders[mailbox.WellKnown["Root"]] : ResolveFolder(store, mailbox, request["syncFolderId"]);
        var since = mailbox.ReadSyncState((string)request["syncState"], "hierarchy", root.Id);
        var set = PropSet.Read(request["propertySet"]);
        var changes = mailbox.FolderChanges(root.Id, since);
        return new JsonObject
        {
            ["changes"] = new JsonArray(changes.Select(c => (JsonNode)new JsonObject
            {
                ["changeType"] = c.Kind,
                ["folderId"] = c.Id,
                ["folder"] = c.Folder == null ? null : FolderWire(mailbox, c.Folder, set),
            }).ToArray()),
            ["syncState"] = mailbox.SyncState("hierarchy", root.Id, mailbox.Seq),
            ["moreChangesAvailable"] = false,
        };
    }

    private static JsonObject SyncFolderItems(TenantStore store, Mailbox mailbox, JsonObject request)
    {
        var folder = ResolveFolder(store, mailbox, request["syncFolderId"]);
        var since = mailbox.ReadSyncState((string)request["syncState"], "items", folder.Id);
        var ignore = (request["ignore"] as JsonArray ?? new JsonArray()).Select(i => (string)i).ToHashSet();
        // A missing maxChanges is taken as 512, and a value outside 1 to 512 is clamped (0 gives
        // 1, 1000 gives 512). Exchange refuses a value outside that range.
        var max = Math.Clamp((int?)request["maxChanges"] ?? 512, 1, 512);
        var set = PropSet.Read(request["propertySet"]);
        var all = mailbox.ItemChanges(folder.Id, since).Where(c => !ignore.Contains(c.Id)).ToList();
        var page = all.Take(max).ToList();
        var more = all.Count > page.Count;
        return new JsonObject
        {
            ["changes"] = new JsonArray(page.Select(c => (JsonNode)new JsonObject
            {
                ["changeType"] = c.Kind,
                ["itemId"] = c.Id,
                ["item"] = c.Item == null ? null : ItemWire(mailbox, c.Item, set),
            }).ToArray()),
            ["syncState"] = mailbox.SyncState("items", folder.Id, more ? page[^1].Seq : mailbox.Seq),
            ["moreChangesAvailable"] = more,
        };
    }

    // ---- Search filters ----

    private static bool Matches(JsonNode filter, Func<string, JsonNode> property, Func<(int Tag, string Type), JsonNode> extended)
    {
        if (filter == null)
        {
            return true;
        }

        switch ((string)filter["op"])
        {
            case "And":
                return (filter["filters"] as JsonArray ?? new JsonArray()).All(f => Matches(f, property, extended));
            case "IsEqualTo":
                var key = filter["property"];
                var actual = key is JsonObject e ? extended(((int)e["tag"], (string)e["type"])) : property((string)key);
                return Same(actual, filter["value"]);
            default:
                // Only And and IsEqualTo are served here. Or, Not, Exists, comparisons and
                // substring restrictions give ErrorInvalidRestriction, though Exchange serves
                // them.
                throw new StoreException("ErrorInvalidRestriction", $"The restriction '{(string)filter["op"]}' is not served by the stand-in.");
        }
    }

    private static bool Same(JsonNode actual, JsonNode expected)
    {
        if (actual == null || expected == null)
        {
            return actual == null && expected == null;
        }

        var a = actual.ToJsonString().Trim('"');
        var b = expected.ToJsonString().Trim('"');
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A property set of the wire.</summary>
    private sealed record PropSet(string Base, HashSet<string> Props, List<(int Tag, string Type)> Extended)
    {
        public static readonly PropSet IdOnly = new("IdOnly", [], []);

        public static PropSet Read(JsonNode wire) => wire == null
            ? new PropSet("FirstClassProperties", [], [])
            : new PropSet(
                (string)wire["base"] ?? "IdOnly",
                (wire["props"] as JsonArray ?? new JsonArray()).Select(p => (string)p).ToHashSet(),
                (wire["extended"] as JsonArray ?? new JsonArray()).Select(e => ((int)e!["tag"], (string)e["type"])).ToList());

        /// <summary>The property names to return: Id, the base set's, and the ones asked for.</summary>
        public IEnumerable<string> Names(string[] firstClass) =>
            new[] { "Id" }.Concat(Base == "FirstClassProperties" ? firstClass : []).Concat(Props).Distinct();
    }
}
