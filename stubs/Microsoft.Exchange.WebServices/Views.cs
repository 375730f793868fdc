// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Paged views, search filters, and the results of searches, group expansion and synchronization.
using System.Collections;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>
/// Views hold the page size, offset, traversal and property set for find calls. Search filters
/// render themselves as JSON objects of an operator and its operands. The result and change classes
/// wrap the lists they are given, together with the more-available flags and, for changes, the sync
/// state for the next page.
/// </summary>
public enum FolderTraversal
{
    Shallow,
    Deep,
}

public sealed class ItemView
{
    public ItemView(int pageSize)
        : this(pageSize, 0)
    {
    }

    public ItemView(int pageSize, int offset)
    {
        if (pageSize < 1)
        {
            throw new ArgumentException("The value must be greater than 0.", nameof(pageSize));
        }

        PageSize = pageSize;
        Offset = offset;
    }

    internal int PageSize { get; }

    /// <summary>
    /// A negative offset is accepted here, unlike the EWS Managed API, which throws
    /// ArgumentException for it.
    /// </summary>
    public int Offset { get; set; }

    public PropertySet PropertySet { get; set; }
}

public sealed class FolderView
{
    public FolderView(int pageSize)
        : this(pageSize, 0)
    {
    }

    public FolderView(int pageSize, int offset)
    {
        if (pageSize < 1)
        {
            throw new ArgumentException("The value must be greater than 0.", nameof(pageSize));
        }

        PageSize = pageSize;
        Offset = offset;
    }

    internal int PageSize { get; }

    public int Offset { get; set; }

    public FolderTraversal Traversal { get; set; } = FolderTraversal.Shallow;

    public PropertySet PropertySet { get; set; }
}

/// <summary>
/// Only And exists here, while the EWS Managed API also has Or.
/// </summary>
public enum LogicalOperator
{
    And,
}

public abstract class SearchFilter
{
    internal abstract JsonObject ToWire();

    /// <summary>Matches when the property has the value (strings compared without case).</summary>
    public sealed class IsEqualTo : SearchFilter
    {
        private readonly PropertyDefinitionBase _property;
        private readonly object _value;

        public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
        {
            _property = propertyDefinition ?? throw new ArgumentNullException(nameof(propertyDefinition));
            _value = value;
        }

        internal override JsonObject ToWire() => new()
        {
            ["op"] = "IsEqualTo",
            ["property"] = _property.ToWireKey(),
            ["value"] = _value switch
            {
                null => null,
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                long l => JsonValue.Create(l),
                _ => JsonValue.Create(_value.ToString()),
            },
        };
    }

    public sealed class SearchFilterCollection : SearchFilter
    {
        private readonly LogicalOperator _logicalOperator;
        private readonly List<SearchFilter> _filters;

        public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
        {
            _logicalOperator = logicalOperator;
            _filters = searchFilters?.ToList() ?? new List<SearchFilter>();
        }

        internal override JsonObject ToWire() => new()
        {
            ["op"] = _logicalOperator.ToString(),
            ["filters"] = new JsonArray(_filters.Select(f => (JsonNode)f.ToWire()).ToArray()),
        };
    }
}

public sealed class FindItemsResults<TItem> : IEnumerable<TItem>
    where TItem : Item
{
    internal FindItemsResults(IList<TItem> items, bool moreAvailable)
    {
        Items = new Collection<TItem>(items);
        MoreAvailable = moreAvailable;
    }

    public Collection<TItem> Items { get; }

    public bool MoreAvailable { get; }

    public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class FindFoldersResults : IEnumerable<Folder>
{
    internal FindFoldersResults(IList<Folder> folders, bool moreAvailable)
    {
        Folders = new Collection<Folder>(folders);
        MoreAvailable = moreAvailable;
    }

    public Collection<Folder> Folders { get; }

    public bool MoreAvailable { get; }

    public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ExpandGroupResults : IEnumerable<EmailAddress>
{
    internal ExpandGroupResults(IList<EmailAddress> members)
    {
        Members = new Collection<EmailAddress>(members);
    }

    public Collection<EmailAddress> Members { get; }

    public IEnumerator<EmailAddress> GetEnumerator() => Members.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum ChangeType
{
    Create,
    Update,
    Delete,
    ReadFlagChange,

    /// <summary>The agent's mark for the end of a folder's item changes (it carries the sync state); the service never sends it.</summary>
    HashChange,
}

/// <summary>
/// Only NormalItems exists here, while the EWS Managed API also has AssociatedItems.
/// </summary>
public enum SyncFolderItemsScope
{
    NormalItems,
}

public sealed class ItemChange
{
    internal ItemChange(ChangeType changeType, ItemId itemId, Item item)
    {
        ChangeType = changeType;
        ItemId = itemId;
        Item = item;
    }

    public ChangeType ChangeType { get; }

    public ItemId ItemId { get; }

    /// <summary>The item with the properties asked for; null for a deletion.</summary>
    public Item Item { get; }
}

public sealed class FolderChange
{
    internal FolderChange(ChangeType changeType, FolderId folderId, Folder folder)
    {
        ChangeType = changeType;
        FolderId = folderId;
        Folder = folder;
    }

    public ChangeType ChangeType { get; }

    public FolderId FolderId { get; }

    /// <summary>The folder with the properties asked for; null for a deletion.</summary>
    public Folder Folder { get; }
}

/// <summary>One page of changes since a sync state, with the state to give for the next page.</summary>
public sealed class ChangeCollection<TChange> : IEnumerable<TChange>
{
    private readonly List<TChange> _changes;

    internal ChangeCollection(List<TChange> changes, string syncState, bool moreChangesAvailable)
    {
        _changes = changes;
        SyncState = syncState;
        MoreChangesAvailable = moreChangesAvailable;
    }

    public int Count => _changes.Count;

    public string SyncState { get; }

    public bool MoreChangesAvailable { get; }

    public IEnumerator<TChange> GetEnumerator() => _changes.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
