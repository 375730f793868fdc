using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.Infrastructure.Models;

/// <summary>
/// A change of a mail folder since the last synchronization: the folder, whether it was deleted,
/// and its well-known name when it has one.
/// </summary>
public class FolderChangeAdditionalData : FolderAdditionalData
{
    public FolderChangeAdditionalData()
    {
    }

    /// <summary>
    /// A deleted folder comes with its id only.
    /// </summary>
    public FolderChangeAdditionalData(FolderChange change)
    {
        Id = change.FolderId.UniqueId;
        IsDeleted = change.ChangeType == ChangeType.Delete;
        if (change.Folder is Folder folder)
        {
            ParentFolderId = folder.ParentFolderId?.UniqueId;
            DisplayName = folder.DisplayName;
            WellKnownFolderName = folder.WellKnownFolderName;
        }
    }

    public bool IsDeleted { get; set; }

    public WellKnownFolderName? WellKnownFolderName { get; set; }

    /// <summary>
    /// Adds what is known of the folder from elsewhere (a partial synchronization) to its data.
    /// </summary>
    public void Apply(IDictionary<string, object> additionalData)
    {
        foreach (var (key, value) in additionalData)
        {
            AdditionalData[key] = value;
        }
    }
}

public static class FolderChangeAdditionalDataExtensions
{
    /// <summary>
    /// The changes with every folder after its parent (when the parent changed too), so that a new
    /// folder's parent is placed first; otherwise in the order given.
    /// </summary>
    public static List<FolderChangeAdditionalData> SortByPriority(this IEnumerable<FolderChangeAdditionalData> folders)
    {
        var list = folders.ToList();
        var byId = list.Where(f => f.Id != null).GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());

        int Depth(FolderChangeAdditionalData folder)
        {
            var depth = 0;
            var seen = new HashSet<string>();
            while (folder.ParentFolderId != null && seen.Add(folder.ParentFolderId) && byId.TryGetValue(folder.ParentFolderId, out var parent))
            {
                depth++;
                folder = parent;
            }

            return depth;
        }

        return list.OrderBy(Depth).ToList();
    }
}
