// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// The service: where requests go (Url), who they act as (Credentials, ImpersonatedUserId) and the operations the agent calls.
// Every call is one JSON POST to Url; the wire is described in EwsWire.cs and served by stubs/M365 (EwsEndpoints.cs).
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

public enum ExchangeVersion
{
    Exchange2016,
}

public enum ConnectingIdType
{
    SmtpAddress,
}

/// <summary>The mailbox that requests act as (the application token alone names no mailbox).</summary>
public sealed class ImpersonatedUserId
{
    public ImpersonatedUserId(ConnectingIdType idType, string id)
    {
        IdType = idType;
        Id = id;
    }

    internal ConnectingIdType IdType { get; }

    internal string Id { get; }
}

public abstract class ExchangeCredentials
{
    internal abstract string AuthorizationHeader { get; }
}

/// <summary>A bearer token, sent as "Authorization: Bearer ..." with every request.</summary>
public sealed class OAuthCredentials : ExchangeCredentials
{
    private readonly string _token;

    public OAuthCredentials(string token)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        // A token given with its scheme keeps it; a bare token gets "Bearer".
        _token = token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token.Substring(7) : token;
    }

    internal override string AuthorizationHeader => "Bearer " + _token;
}

public sealed class ExchangeService
{
    public ExchangeService(ExchangeVersion requestedServerVersion)
        : this(requestedServerVersion, TimeZoneInfo.Local)
    {
    }

    public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
    {
        RequestedServerVersion = requestedServerVersion;
        TimeZone = timeZone ?? TimeZoneInfo.Local;
    }

    internal ExchangeVersion RequestedServerVersion { get; }

    public ExchangeCredentials Credentials { get; set; }

    public Uri Url { get; set; }

    public ImpersonatedUserId ImpersonatedUserId { get; set; }

    /// <summary>Autodiscover is never used here (Url is always set), so this is only kept.</summary>
    public bool EnableScpLookup { get; set; } = true;

    /// <summary>Extra headers sent with every request (the agent sets X-AnchorMailbox).</summary>
    public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Date and time values are given in this zone, as the service converts them from UTC.</summary>
    public TimeZoneInfo TimeZone { get; }

    /// <summary>
    /// Sync state used by the SyncFolderItems overload that takes none (a caller sets it before
    /// each call and reads the new state from the result).
    /// </summary>
    public string SynchronizationToken { get; set; }

    /// <summary>
    /// Every operation on this service goes through this one wire object as a JSON request, where
    /// the library sends SOAP XML envelopes. The object is created on first use and then shared by
    /// all later calls.
    /// </summary>
    internal EwsWire Wire => _wire ??= new EwsWire(this);
    private EwsWire _wire;

    // ---- Folder hierarchy and folders ----

    public Task<ChangeCollection<FolderChange>> SyncFolderHierarchy(FolderId syncFolderId, PropertySet propertySet, string syncState)
    {
        return SyncFolderHierarchyCore(syncFolderId, propertySet, syncState);
    }

    /// <summary>The whole mailbox, from its root.</summary>
    public Task<ChangeCollection<FolderChange>> SyncFolderHierarchy(PropertySet propertySet, string syncState)
    {
        return SyncFolderHierarchyCore(null, propertySet, syncState);
    }

    private async Task<ChangeCollection<FolderChange>> SyncFolderHierarchyCore(FolderId syncFolderId, PropertySet propertySet, string syncState)
    {
        var request = new JsonObject
        {
            ["syncFolderId"] = syncFolderId?.ToWire(),
            ["propertySet"] = (propertySet ?? PropertySet.FirstClassProperties).ToWire(),
            ["syncState"] = syncState,
        };
        var response = await Wire.CallSingleAsync("SyncFolderHierarchy", request).ConfigureAwait(false);
        var changes = new List<FolderChange>();
        foreach (var change in response["changes"]?.AsArray() ?? new JsonArray())
        {
            var changeType = Enum.Parse<ChangeType>((string)change["changeType"]);
            var folderId = new FolderId((string)change["folderId"]);
            var folder = change["folder"] is JsonObject f ? Folder.FromWire(this, f) : null;
            changes.Add(new FolderChange(changeType, folderId, folder));
        }

        return new ChangeCollection<FolderChange>(changes, (string)response["syncState"], (bool?)response["moreChangesAvailable"] ?? false);
    }

    public Task<FindFoldersResults> FindFolders(FolderId parentFolderId, FolderView view)
    {
        return FindFolders(parentFolderId, null, view);
    }

    public async Task<FindFoldersResults> FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
    {
        ArgumentNullException.ThrowIfNull(parentFolderId);
        ArgumentNullException.ThrowIfNull(view);
        var request = new JsonObject
        {
            ["parentFolderId"] = parentFolderId.ToWire(),
            ["traversal"] = view.Traversal.ToString(),
            ["offset"] = view.Offset,
            ["maxEntries"] = view.PageSize,
            ["filter"] = searchFilter?.ToWire(),
            ["propertySet"] = (view.PropertySet ?? PropertySet.FirstClassProperties).ToWire(),
        };
        var response = await Wire.CallSingleAsync("FindFolder", request).ConfigureAwait(false);
        var folders = (response["folders"]?.AsArray() ?? new JsonArray()).Select(f => Folder.FromWire(this, f.AsObject())).ToList();
        return new FindFoldersResults(folders, (bool?)response["moreAvailable"] ?? false);
    }

    // ---- Items ----

    public Task<FindItemsResults<Item>> FindItems(FolderId parentFolderId, ItemView view)
    {
        return FindItems(parentFolderId, null, view);
    }

    public async Task<FindItemsResults<Item>> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
    {
        ArgumentNullException.ThrowIfNull(parentFolderId);
        ArgumentNullException.ThrowIfNull(view);
        var request = new JsonObject
        {
            ["parentFolderId"] = parentFolderId.ToWire(),
            ["offset"] = view.Offset,
            ["maxEntries"] = view.PageSize,
            ["filter"] = searchFilter?.ToWire(),
            ["propertySet"] = (view.PropertySet ?? PropertySet.FirstClassProperties).ToWire(),
        };
        var response = await Wire.CallSingleAsync("FindItem", request).ConfigureAwait(false);
        var items = (response["items"]?.AsArray() ?? new JsonArray()).Select(i => Item.FromWire(this, i.AsObject())).ToList();
        return new FindItemsResults<Item>(items, (bool?)response["moreAvailable"] ?? false);
    }

    public Task<ServiceResponseCollection<GetItemResponse>> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet)
    {
        return BindToItems(itemIds, propertySet, CancellationToken.None);
    }

    public async Task<ServiceResponseCollection<GetItemResponse>> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        var ids = itemIds.ToList();
        var responses = new List<GetItemResponse>();
        // Here an empty list of ids returns an empty collection without a request. The library
        // instead rejects an empty collection with an ArgumentException.
        if (ids.Count == 0)
        {
            return new ServiceResponseCollection<GetItemResponse>(responses);
        }

        var request = new JsonObject
        {
            ["itemIds"] = new JsonArray(ids.Select(i => (JsonNode)JsonValue.Create(i.UniqueId)).ToArray()),
            ["propertySet"] = (propertySet ?? PropertySet.FirstClassProperties).ToWire(),
        };
        // One response per id, in order; a failed one still carries an item with the id asked for (the
        // agent reads the id before the result).
        foreach (var (r, n) in (await Wire.CallAsync("GetItem", request, cancellationToken).ConfigureAwait(false)).Select((r, n) => (r, n)))
        {
            var item = Item.FromWire(this, r.Response["item"] as JsonObject ??
                                           new JsonObject { ["type"] = "Item", ["props"] = new JsonObject { ["Id"] = ids[n].UniqueId } });
            responses.Add(new GetItemResponse(item, r.Result, r.ErrorCode, r.ErrorMessage));
        }

        return new ServiceResponseCollection<GetItemResponse>(responses);
    }

    /// <summary>Loads the given properties into items found earlier (one request for all of them).</summary>
    public async Task<ServiceResponseCollection<ServiceResponse>> LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
    {
        ArgumentNullException.ThrowIfNull(items);
        var list = items.ToList();
        var responses = new List<ServiceResponse>();
        if (list.Count == 0)
        {
            return new ServiceResponseCollection<ServiceResponse>(responses);
        }

        var request = new JsonObject
        {
            ["itemIds"] = new JsonArray(list.Select(i => (JsonNode)JsonValue.Create(i.Id.UniqueId)).ToArray()),
            ["propertySet"] = (propertySet ?? PropertySet.FirstClassProperties).ToWire(),
        };
        var results = await Wire.CallAsync("GetItem", request, CancellationToken.None).ConfigureAwait(false);
        for (var n = 0; n < list.Count && n < results.Count; n++)
        {
            if (results[n].Response["item"] is JsonObject i)
            {
                list[n].LoadFromWire(i);
            }

            responses.Add(new ServiceResponse(results[n].Result, results[n].ErrorCode, results[n].ErrorMessage));
        }

        return new ServiceResponseCollection<ServiceResponse>(responses);
    }

    /// <summary>The members of a contact group (private distribution list) stored in the mailbox.</summary>
    public async Task<ExpandGroupResults> ExpandGroup(ItemId groupId)
    {
        ArgumentNullException.ThrowIfNull(groupId);
        var response = await Wire.CallSingleAsync("ExpandDL", new JsonObject { ["itemId"] = groupId.UniqueId }).ConfigureAwait(false);
        var members = (response["members"]?.AsArray() ?? new JsonArray()).Select(m => EmailAddress.FromWire(m.AsObject())).ToList();
        return new ExpandGroupResults(members);
    }

    // ---- Synchronization of items ----

    public async Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet,
        IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
    {
        ArgumentNullException.ThrowIfNull(syncFolderId);
        if (maxChangesReturned < 1 || maxChangesReturned > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(maxChangesReturned), "maxChangesReturned must be between 1 and 512.");
        }

        var request = new JsonObject
        {
            ["syncFolderId"] = syncFolderId.ToWire(),
            ["propertySet"] = (propertySet ?? PropertySet.IdOnly).ToWire(),
            ["ignore"] = new JsonArray((ignoredItemIds ?? []).Select(i => (JsonNode)JsonValue.Create(i.UniqueId)).ToArray()),
            ["maxChanges"] = maxChangesReturned,
            ["scope"] = syncScope.ToString(),
            ["syncState"] = syncState,
        };
        var response = await Wire.CallSingleAsync("SyncFolderItems", request).ConfigureAwait(false);
        var changes = new List<ItemChange>();
        foreach (var change in response["changes"]?.AsArray() ?? new JsonArray())
        {
            var changeType = Enum.Parse<ChangeType>((string)change["changeType"]);
            var itemId = new ItemId((string)change["itemId"]);
            var item = change["item"] is JsonObject i ? Item.FromWire(this, i) : null;
            changes.Add(new ItemChange(changeType, itemId, item));
        }

        return new ChangeCollection<ItemChange>(changes, (string)response["syncState"], (bool?)response["moreChangesAvailable"] ?? false);
    }

    /// <summary>Starts from <see cref="SynchronizationToken"/>.</summary>
    public Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet,
        IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope)
    {
        return SyncFolderItems(syncFolderId, propertySet, ignoredItemIds, maxChangesReturned, syncScope, SynchronizationToken);
    }

    public Task<ChangeCollection<ItemChange>> SyncFolderItems(PropertySet propertySet, FolderId syncFolderId,
        int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
    {
        return SyncFolderItems(syncFolderId, propertySet, null, maxChangesReturned, syncScope, syncState);
    }

    // ---- Used by Item and Folder ----

    internal async Task<JsonObject> GetItemAsync(ItemId itemId, PropertySet propertySet)
    {
        var request = new JsonObject
        {
            ["itemIds"] = new JsonArray(JsonValue.Create(itemId.UniqueId)),
            ["propertySet"] = (propertySet ?? PropertySet.FirstClassProperties).ToWire(),
        };
        var response = await Wire.CallSingleAsync("GetItem", request).ConfigureAwait(false);
        return response["item"]?.AsObject() ?? throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
    }

    internal async Task<JsonObject> GetFolderAsync(FolderId folderId, PropertySet propertySet)
    {
        var request = new JsonObject
        {
            ["folderIds"] = new JsonArray(folderId.ToWire()),
            ["propertySet"] = (propertySet ?? PropertySet.FirstClassProperties).ToWire(),
        };
        var response = await Wire.CallSingleAsync("GetFolder", request).ConfigureAwait(false);
        return response["folder"]?.AsObject() ?? throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
    }
}
