// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// A mailbox (and its archive): folders, items (messages, events, contacts, contact groups) and the change log that
// synchronization (EWS SyncFolderItems / SyncFolderHierarchy, Graph delta) reads. Every change takes the next number
// of the mailbox (Seq); a sync state is the number up to which the caller has seen the changes.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace M365.Store;

public enum ItemKind
{
    Message,
    MeetingRequest,
    MeetingCancellation,
    MeetingResponse,
    Event,
    Contact,
    ContactGroup,
}

public sealed class MailFolder
{
    public string Id { get; init; }
    public string ParentId { get; set; }
    public string DisplayName { get; set; }
    public string FolderClass { get; set; }
    /// <summary>The EWS well-known name (Inbox, SentItems, ArchiveRoot...), or null.</summary>
    public string WellKnownName { get; init; }
    public bool IsArchive { get; init; }
    public long CreatedSeq { get; init; }
    public long ChangedSeq { get; set; }
    public Dictionary<(int Tag, string Type), JsonNode> Extended { get; } = new();
}

public sealed class AttachmentEntry
{
    public string Id { get; init; }
    /// <summary>File, Item (an attached message) or Reference (a link).</summary>
    public string Kind { get; init; } = "File";
    public string Name { get; set; }
    public string ContentType { get; set; }
    public string ContentId { get; set; }
    public bool IsInline { get; set; }
    public byte[] Content { get; set; } = [];
    public DateTimeOffset Modified { get; set; }
}

public sealed class Recipient
{
    public Recipient(string name, string address)
    {
        Name = name;
        Address = address;
    }

    public string Name { get; }
    public string Address { get; }

    public JsonObject ToGraph() => new() { ["emailAddress"] = new JsonObject { ["name"] = Name ?? Address, ["address"] = Address } };
}

public sealed class MailItem
{
    public string Id { get; init; }
    public string FolderId { get; set; }
    public ItemKind Kind { get; set; }
    public string ItemClass { get; set; }
    /// <summary>The MIME of a message (the source of its subject, addresses, dates, body and attachments).</summary>
    public byte[] Mime { get; set; }
    public string Subject { get; set; }
    public Recipient From { get; set; }
    public List<Recipient> To { get; set; } = new();
    public List<Recipient> Cc { get; set; } = new();
    public List<Recipient> Bcc { get; set; } = new();
    public string InternetMessageId { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Received { get; set; }
    public DateTimeOffset Sent { get; set; }
    public DateTimeOffset Modified { get; set; }
    public string BodyType { get; set; } = "HTML";
    public string Body { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public List<AttachmentEntry> Attachments { get; set; } = new();
    public Dictionary<(int Tag, string Type), JsonNode> Extended { get; } = new();
    /// <summary>Open extensions of a message or a contact, by extension name.</summary>
    public Dictionary<string, JsonObject> Extensions { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>An event or a contact in Graph's shape (subject, start, end, attendees... / names, addresses, phones).</summary>
    public JsonObject Graph { get; set; }
    /// <summary>The members of a contact group.</summary>
    public List<Recipient> Members { get; set; } = new();
    public long CreatedSeq { get; init; }
    public long ChangedSeq { get; set; }
    /// <summary>When the item came into its folder (create, or move).</summary>
    public long InFolderSeq { get; set; }

    public bool HasAttachments => Attachments.Any(a => !a.IsInline);

    public int Size => Mime?.Length ?? (Encoding.UTF8.GetByteCount(Body ?? string.Empty) + Attachments.Sum(a => a.Content.Length) + 256);
}

/// <summary>A deleted folder or item, kept so a sync from before the deletion reports it.</summary>
public sealed record Tombstone(string Id, string FolderId, long Seq, long InFolderSeq, bool IsFolder, IReadOnlyList<string> Ancestors);

public sealed class Mailbox
{
    // EWS well-known name -> (display name, folder class, parent well-known name)
    private static readonly (string Name, string Display, string Class, string Parent, bool Archive)[] Standard =
    [
        ("Root", "Root", null, null, false),
        ("MsgFolderRoot", "Top of Information Store", "IPF.Note", "Root", false),
        ("Inbox", "Inbox", "IPF.Note", "MsgFolderRoot", false),
        ("Drafts", "Drafts", "IPF.Note", "MsgFolderRoot", false),
        ("SentItems", "Sent Items", "IPF.Note", "MsgFolderRoot", false),
        ("DeletedItems", "Deleted Items", "IPF.Note", "MsgFolderRoot", false),
        ("Outbox", "Outbox", "IPF.Note", "MsgFolderRoot", false),
        ("JunkEmail", "Junk Email", "IPF.Note", "MsgFolderRoot", false),
        ("Archive", "Archive", "IPF.Note", "MsgFolderRoot", false),
        ("ConversationHistory", "Conversation History", "IPF.Note", "MsgFolderRoot", false),
        ("Calendar", "Calendar", "IPF.Appointment", "MsgFolderRoot", false),
        ("Contacts", "Contacts", "IPF.Contact", "MsgFolderRoot", false),
        ("SyncIssues", "Sync Issues", "IPF.Note", "MsgFolderRoot", false),
        ("RecoverableItemsRoot", "Recoverable Items", null, "Root", false),
        ("RecoverableItemsDeletions", "Deletions", null, "RecoverableItemsRoot", false),
        ("SearchFolders", "Finder", null, "Root", false),
        ("TeamsMessagesData", "TeamsMessagesData", "IPF.Note", "Root", false),
    ];

    private static readonly (string Name, string Display, string Class, string Parent, bool Archive)[] ArchiveStandard =
    [
        ("ArchiveRoot", "Root", null, null, true),
        ("ArchiveMsgFolderRoot", "Top of Information Store", "IPF.Note", "ArchiveRoot", true),
        ("ArchiveDeletedItems", "Deleted Items", "IPF.Note", "ArchiveMsgFolderRoot", true),
    ];

    public const int HiddenTag = 0x10F4;

    public Mailbox(UserEntry owner, string epoch)
    {
        Owner = owner;
        Epoch = epoch;
        foreach (var standard in Standard)
        {
            AddStandard(standard);
        }

        Folders[WellKnown["TeamsMessagesData"]].Extended[(HiddenTag, "Boolean")] = JsonValue.Create(true);
    }

    public UserEntry Owner { get; }
    public string Epoch { get; }
    public long Seq { get; private set; }
    public Dictionary<string, MailFolder> Folders { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, MailItem> Items { get; } = new(StringComparer.Ordinal);
    public List<Tombstone> Tombstones { get; } = new();
    /// <summary>EWS well-known name -> folder id.</summary>
    public Dictionary<string, string> WellKnown { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool HasArchive => WellKnown.ContainsKey("ArchiveRoot");

    private int _created;

    public long NextSeq() => ++Seq;

    public void EnableArchive()
    {
        if (!HasArchive)
        {
            foreach (var standard in ArchiveStandard)
            {
                AddStandard(standard);
            }
        }
    }

    private void AddStandard((string Name, string Display, string Class, string Parent, bool Archive) standard)
    {
        var seq = NextSeq();
        var folder = new MailFolder
        {
            Id = Ids.Exchange($"{Owner.Id}/folder/{standard.Name}"),
            ParentId = standard.Parent == null ? null : WellKnown[standard.Parent],
            DisplayName = standard.Display,
            FolderClass = standard.Class,
            WellKnownName = standard.Name,
            IsArchive = standard.Archive,
            CreatedSeq = seq,
            ChangedSeq = seq,
        };
        Folders[folder.Id] = folder;
        WellKnown[standard.Name] = folder.Id;
    }

    // ---- Folders ----

    /// <summary>A folder by id (either id form) or by EWS / Graph well-known name; null when none.</summary>
    public MailFolder Folder(string idOrWellKnown)
    {
        if (string.IsNullOrEmpty(idOrWellKnown))
        {
            return null;
        }

        if (Folders.TryGetValue(Ids.FromGraph(idOrWellKnown), out var folder) || Folders.TryGetValue(idOrWellKnown, out folder))
        {
            return folder;
        }

        var name = GraphWellKnown.TryGetValue(idOrWellKnown, out var ewsName) ? ewsName : idOrWellKnown;
        return WellKnown.TryGetValue(name, out var id) ? Folders[id] : null;
    }

    /// <summary>Graph's well-known folder names and the EWS names they stand for.</summary>
    public static readonly Dictionary<string, string> GraphWellKnown = new(StringComparer.OrdinalIgnoreCase)
    {
        ["msgfolderroot"] = "MsgFolderRoot", ["inbox"] = "Inbox", ["drafts"] = "Drafts", ["sentitems"] = "SentItems",
        ["deleteditems"] = "DeletedItems", ["outbox"] = "Outbox", ["junkemail"] = "JunkEmail", ["archive"] = "Archive",
        ["conversationhistory"] = "ConversationHistory", ["syncissues"] = "SyncIssues", ["searchfolders"] = "SearchFolders",
        ["recoverableitemsdeletions"] = "RecoverableItemsDeletions", ["calendar"] = "Calendar", ["contacts"] = "Contacts",
        ["root"] = "Root",
    };

    public IEnumerable<MailFolder> Children(string folderId) =>
        Folders.Values.Where(f => f.ParentId == folderId).OrderBy(f => f.CreatedSeq);

    /// <summary>All folders below the folder, parents before their children.</summary>
    public IEnumerable<MailFolder> Descendants(string folderId)
    {
        foreach (var child in Children(folderId))
        {
            yield return child;
            foreach (var below in Descendants(child.Id))
            {
                yield return below;
            }
        }
    }

    public IReadOnlyList<string> Ancestors(string folderId)
    {
        var list = new List<string>();
        for (var id = Folders.TryGetValue(folderId, out var f) ? f.ParentId : null; id != null; id = Folders[id].ParentId)
        {
            list.Add(id);
        }

        return list;
    }

    public bool IsBelow(string folderId, string ancestorId) => Ancestors(folderId).Contains(ancestorId);

    public IEnumerable<MailItem> ItemsIn(string folderId) => Items.Values.Where(i => i.FolderId == folderId);

    public MailFolder CreateFolder(string parentId, string displayName, string folderClass)
    {
        var parent = Folders[parentId];
        if (Children(parentId).Any(f => string.Equals(f.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new StoreException("ErrorFolderExists", "A folder with the specified name already exists.");
        }

        var seq = NextSeq();
        var folder = new MailFolder
        {
            Id = Ids.Exchange($"{Owner.Id}/folder/{Epoch}/{++_created}/{displayName}"),
            ParentId = parentId,
            DisplayName = displayName,
            FolderClass = folderClass ?? parent.FolderClass,
            IsArchive = parent.IsArchive,
            CreatedSeq = seq,
            ChangedSeq = seq,
        };
        Folders[folder.Id] = folder;
        return folder;
    }

    public void UpdateFolder(MailFolder folder, string displayName = null, string parentId = null)
    {
        if (displayName != null)
        {
            folder.DisplayName = displayName;
        }

        if (parentId != null)
        {
            folder.ParentId = parentId;
        }

        folder.ChangedSeq = NextSeq();
    }

    /// <summary>Deletes the folder, its subfolders and their items.</summary>
    public void DeleteFolder(MailFolder folder)
    {
        foreach (var child in Children(folder.Id).ToList())
        {
            DeleteFolder(child);
        }

        foreach (var item in ItemsIn(folder.Id).ToList())
        {
            DeleteItem(item);
        }

        Tombstones.Add(new Tombstone(folder.Id, folder.ParentId, NextSeq(), folder.CreatedSeq, true, Ancestors(folder.Id)));
        Folders.Remove(folder.Id);
    }

    // ---- Items ----

    public MailItem Item(string id) =>
        string.IsNullOrEmpty(id) ? null : Items.TryGetValue(Ids.FromGraph(id), out var item) || Items.TryGetValue(id, out item) ? item : null;

    /// <summary>Adds an item (its id is made here unless the loader gives a key).</summary>
    public MailItem AddItem(string folderId, ItemKind kind, Action<MailItem> fill, string key = null, DateTimeOffset? now = null)
    {
        var seq = NextSeq();
        var time = now ?? DateTimeOffset.UtcNow;
        var item = new MailItem
        {
            Id = Ids.Exchange($"{Owner.Id}/item/{key ?? Epoch + "/" + ++_created}"),
            FolderId = folderId,
            Kind = kind,
            ItemClass = ItemClassOf(kind),
            Created = time,
            Received = time,
            Sent = time,
            Modified = time,
            CreatedSeq = seq,
            ChangedSeq = seq,
            InFolderSeq = seq,
        };
        fill?.Invoke(item);
        Items[item.Id] = item;
        return item;
    }

    public void Touch(MailItem item)
    {
        item.ChangedSeq = NextSeq();
        item.Modified = DateTimeOffset.UtcNow;
    }

    public void MoveItem(MailItem item, string folderId)
    {
        if (item.FolderId == folderId)
        {
            return;
        }

        Tombstones.Add(new Tombstone(item.Id, item.FolderId, NextSeq(), item.InFolderSeq, false, Array.Empty<string>()));
        item.FolderId = folderId;
        var seq = NextSeq();
        item.ChangedSeq = seq;
        item.InFolderSeq = seq;
        item.Modified = DateTimeOffset.UtcNow;
    }

    public void DeleteItem(MailItem item)
    {
        Tombstones.Add(new Tombstone(item.Id, item.FolderId, NextSeq(), item.InFolderSeq, false, Array.Empty<string>()));
        Items.Remove(item.Id);
    }

    public static string ItemClassOf(ItemKind kind) => kind switch
    {
        ItemKind.MeetingRequest => "IPM.Schedule.Meeting.Request",
        ItemKind.MeetingCancellation => "IPM.Schedule.Meeting.Canceled",
        ItemKind.MeetingResponse => "IPM.Schedule.Meeting.Resp.Pos",
        ItemKind.Event => "IPM.Appointment",
        ItemKind.Contact => "IPM.Contact",
        ItemKind.ContactGroup => "IPM.DistList",
        _ => "IPM.Note",
    };

    // ---- Change log ----

    public sealed record Change(string Kind, string Id, long Seq, MailItem Item, MailFolder Folder);

    /// <summary>Item changes of a folder after the sequence number, oldest first (one per item).</summary>
    public List<Change> ItemChanges(string folderId, long since)
    {
        var changes = new List<Change>();
        foreach (var item in ItemsIn(folderId).Where(i => i.ChangedSeq > since))
        {
            changes.Add(new Change(item.InFolderSeq > since ? "Create" : "Update", item.Id, item.ChangedSeq, item, null));
        }

        foreach (var tomb in Tombstones.Where(t => !t.IsFolder && t.FolderId == folderId && t.Seq > since && t.InFolderSeq <= since))
        {
            changes.Add(new Change("Delete", tomb.Id, tomb.Seq, null, null));
        }

        return changes.OrderBy(c => c.Seq).ToList();
    }

    /// <summary>Folder changes below the folder after the sequence number; parents come before their children.</summary>
    public List<Change> FolderChanges(string rootId, long since)
    {
        var order = Descendants(rootId).Select((f, n) => (f, n)).ToDictionary(x => x.f.Id, x => x.n);
        var changes = Descendants(rootId)
            .Where(f => f.ChangedSeq > since)
            .Select(f => new Change(f.CreatedSeq > since ? "Create" : "Update", f.Id, f.ChangedSeq, null, f))
            .ToList();
        changes.AddRange(Tombstones
            .Where(t => t.IsFolder && t.Seq > since && t.InFolderSeq <= since && (t.Ancestors.Contains(rootId)))
            .Select(t => new Change("Delete", t.Id, t.Seq, null, null)));
        // Creates in hierarchy order so a parent is always reported before its children; then the rest by time.
        return changes
            .OrderBy(c => c.Kind == "Create" ? 0 : 1)
            .ThenBy(c => c.Kind == "Create" ? order[c.Id] : c.Seq)
            .ToList();
    }

    /// <summary>An opaque sync state: which mailbox, which folder, up to which change.</summary>
    public string SyncState(string scope, string folderId, long seq)
    {
        var json = new JsonObject { ["e"] = Epoch, ["m"] = Owner.Id, ["k"] = scope, ["f"] = folderId, ["s"] = seq };
        return "v1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json.ToJsonString()));
    }

    /// <summary>The sequence number of a sync state; null state gives 0; a state of another mailbox, folder or run is invalid.</summary>
    public long ReadSyncState(string state, string scope, string folderId)
    {
        if (string.IsNullOrEmpty(state))
        {
            return 0;
        }

        try
        {
            if (!state.StartsWith("v1.", StringComparison.Ordinal))
            {
                throw new FormatException();
            }

            var json = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(state.Substring(3))))!.AsObject();
            var seq = (long)json["s"];
            if ((string)json["e"] != Epoch || (string)json["m"] != Owner.Id || (string)json["k"] != scope || (string)json["f"] != folderId || seq > Seq)
            {
                throw new FormatException();
            }

            return seq;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or NullReferenceException or ArgumentException)
        {
            throw new StoreException("ErrorInvalidSyncStateData", "Synchronization state data is corrupt or otherwise invalid.");
        }
    }
}

/// <summary>An error of the store, named by the code the service reports (EWS ServiceError or Graph error code).</summary>
public sealed class StoreException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
