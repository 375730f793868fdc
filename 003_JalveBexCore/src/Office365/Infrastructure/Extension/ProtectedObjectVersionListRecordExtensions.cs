/*
 * Builds a backslash-separated relative path for a version record from its directory path, its
 * directory name and the item name.
 */
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class ProtectedObjectVersionListRecordExtensions
{
    public static string GetRelativePath(this ProtectedObjectVersionListRecord item)
    {
        ArgumentNullException.ThrowIfNull(item.Directory?.Path);
        // For example, path "/office365/onedrive", directory "docs" and name "a.txt" give
        // "docs\a.txt".
        return Path.Combine(item.Directory.Path, item.Directory.Name, item.Name).Replace('/', '\\').Replace(@"\office365\onedrive\", "");
    }
}
