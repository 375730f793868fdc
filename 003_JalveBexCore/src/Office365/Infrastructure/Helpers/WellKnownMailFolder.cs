using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.Infrastructure.Helpers;

/// <summary>
/// The order in which the well-known mail folders are shown (lower first); other folders come after
/// them.
/// </summary>
public static class WellKnownMailFolder
{
    private static readonly WellKnownFolderName[] Order =
    [
        WellKnownFolderName.Inbox, WellKnownFolderName.Drafts, WellKnownFolderName.SentItems,
        WellKnownFolderName.DeletedItems, WellKnownFolderName.JunkEmail, WellKnownFolderName.Outbox,
        WellKnownFolderName.ArchiveDeletedItems, WellKnownFolderName.MyContacts, WellKnownFolderName.Calendar,
    ];

    public static ushort? SortingPriority(WellKnownFolderName name)
    {
        var index = Array.IndexOf(Order, name);
        return index < 0 ? null : (ushort)index;
    }

    /// <summary>
    /// The sort priority of the folder with this id when it is one of the well-known folders.
    /// </summary>
    public static ushort? GetWellKnownFolderSortPriority(
        this IDictionary<WellKnownFolderName, (string id, string displayName, ushort? sortPriority)> wellKnownFolders, string folderId)
    {
        return wellKnownFolders.Values.FirstOrDefault(f => f.id == folderId).sortPriority;
    }
}

/// <summary>
/// A value the agent keeps with a folder it read, which the service does not know of.
/// </summary>
public sealed class WellKnownFolderSortDataDefinition
{
    public static readonly WellKnownFolderSortDataDefinition PropertyDefinition = new();

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Folder, Dictionary<WellKnownFolderSortDataDefinition, object>> Values = new();

    internal static void Set(Folder folder, WellKnownFolderSortDataDefinition definition, object value)
    {
        Values.GetOrCreateValue(folder)[definition] = value;
    }

    public static object Get(Folder folder, WellKnownFolderSortDataDefinition definition)
    {
        return Values.TryGetValue(folder, out var values) && values.TryGetValue(definition, out var value) ? value : null;
    }
}

public static class FolderCustomPropertyExtensions
{
    public static void SetCustomProperty(this Folder folder, WellKnownFolderSortDataDefinition definition, object value)
    {
        WellKnownFolderSortDataDefinition.Set(folder, definition, value);
    }
}
