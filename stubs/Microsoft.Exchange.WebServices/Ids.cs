// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Ids of items and folders, and the well-known folder names.
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>
/// The numeric values here differ from the library's: Root is 0 here, Calendar is 0 there. Compare
/// or store these by name, not by number.
/// </summary>
public enum WellKnownFolderName
{
    Root,
    MsgFolderRoot,
    Inbox,
    Drafts,
    SentItems,
    DeletedItems,
    Outbox,
    JunkEmail,
    Calendar,
    Contacts,
    MyContacts,
    ConversationHistory,
    SearchFolders,
    SyncIssues,
    RecoverableItemsDeletions,
    ArchiveRoot,
    ArchiveDeletedItems,
}

public abstract class ServiceId
{
    protected ServiceId(string uniqueId)
    {
        UniqueId = uniqueId;
    }

    public string UniqueId { get; }

    public override string ToString() => UniqueId;

    public override bool Equals(object obj) =>
        obj is ServiceId other && other.GetType() == GetType() && string.Equals(other.UniqueId, UniqueId, StringComparison.Ordinal);

    public override int GetHashCode() => UniqueId?.GetHashCode(StringComparison.Ordinal) ?? 0;
}

public sealed class ItemId : ServiceId
{
    public ItemId(string uniqueId)
        : base(uniqueId)
    {
        ArgumentException.ThrowIfNullOrEmpty(uniqueId);
    }

    public static implicit operator ItemId(string uniqueId) => new(uniqueId);
}

/// <summary>A folder by its id, or by its well-known name in this (or another) mailbox.</summary>
public sealed class FolderId : ServiceId
{
    public FolderId(string uniqueId)
        : base(uniqueId)
    {
        ArgumentException.ThrowIfNullOrEmpty(uniqueId);
    }

    public FolderId(WellKnownFolderName folderName)
        : base(null)
    {
        FolderName = folderName;
    }

    public FolderId(WellKnownFolderName folderName, string mailbox)
        : this(folderName)
    {
        Mailbox = mailbox;
    }

    public WellKnownFolderName? FolderName { get; }

    public string Mailbox { get; }

    public override string ToString() => UniqueId ?? (Mailbox == null ? $"{FolderName}" : $"{FolderName} ({Mailbox})");

    public override bool Equals(object obj) =>
        obj is FolderId other && string.Equals(other.UniqueId, UniqueId, StringComparison.Ordinal) &&
        other.FolderName == FolderName && string.Equals(other.Mailbox, Mailbox, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() => HashCode.Combine(UniqueId, FolderName, Mailbox?.ToLowerInvariant());

    public static implicit operator FolderId(string uniqueId) => new(uniqueId);

    public static implicit operator FolderId(WellKnownFolderName folderName) => new(folderName);

    internal JsonObject ToWire() => UniqueId != null
        ? new JsonObject { ["id"] = UniqueId }
        : new JsonObject { ["wellKnown"] = FolderName.ToString(), ["mailbox"] = Mailbox };
}
