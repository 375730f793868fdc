// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Folders of a mailbox: bind, load, search below them, create.
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

public class Folder : ServiceObject
{
    public Folder(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "Folder";

    public FolderId Id => GetOrDefault<FolderId>("Id");

    public FolderId ParentFolderId => Get<FolderId>("ParentFolderId");

    public string DisplayName
    {
        get => Get<string>("DisplayName");
        set => Set("DisplayName", value);
    }

    public string FolderClass
    {
        get => Get<string>("FolderClass");
        set => Set("FolderClass", value);
    }

    public int TotalCount => Get<int>("TotalCount");

    /// <summary>The well-known name of this folder, or null for a folder that has none.</summary>
    public WellKnownFolderName? WellKnownFolderName => Get<WellKnownFolderName?>("WellKnownFolderName");

    public static Task<Folder> Bind(ExchangeService service, FolderId id)
    {
        return Bind(service, id, PropertySet.FirstClassProperties);
    }

    public static async Task<Folder> Bind(ExchangeService service, FolderId id, PropertySet propertySet)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(id);
        return FromWire(service, await service.GetFolderAsync(id, propertySet).ConfigureAwait(false));
    }

    /// <summary>Loads the first-class properties.</summary>
    public Task Load()
    {
        return Load(PropertySet.FirstClassProperties);
    }

    /// <summary>
    /// Private here, unlike the library, where Load with a property set is public.
    /// </summary>
    private async Task Load(PropertySet propertySet)
    {
        if (IsNew)
        {
            throw new ServiceLocalException("This operation can't be performed because this service object doesn't have an Id.");
        }

        LoadFromWire(await Service.GetFolderAsync(Id, propertySet).ConfigureAwait(false));
    }

    public Task<FindFoldersResults> FindFolders(FolderView view)
    {
        return Service.FindFolders(IdOrThrow(), view);
    }

    public Task<FindItemsResults<Item>> FindItems(ItemView view)
    {
        return Service.FindItems(IdOrThrow(), view);
    }

    public Task<FindItemsResults<Item>> FindItems(SearchFilter searchFilter, ItemView view)
    {
        return Service.FindItems(IdOrThrow(), searchFilter, view);
    }

    /// <summary>Creates the folder under the given parent.</summary>
    public async Task Save(FolderId parentFolderId)
    {
        ArgumentNullException.ThrowIfNull(parentFolderId);
        if (!IsNew)
        {
            throw new InvalidOperationException("This operation can't be performed because this service object already has an ID. To update this service object, use the Update() method instead.");
        }

        var request = new JsonObject
        {
            ["parentFolderId"] = parentFolderId.ToWire(),
            ["folder"] = new JsonObject { ["type"] = WireType, ["props"] = ChangesToWire() },
        };
        var response = await Service.Wire.CallSingleAsync("CreateFolder", request).ConfigureAwait(false);
        ClearChanges();
        LoadFromWire(response["folder"]?.AsObject() ?? new JsonObject());
    }

    private FolderId IdOrThrow() =>
        Id ?? throw new ServiceLocalException("This operation can't be performed because this service object doesn't have an Id.");

    internal static Folder FromWire(ExchangeService service, JsonObject wire)
    {
        var folder = new Folder(service);
        folder.LoadFromWire(wire);
        return folder;
    }
}
