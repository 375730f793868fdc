using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class DriveItemExtension
{
    /// <summary>
    /// Returns a Path of the drive item
    /// </summary>
    public static string GetOrginalPath(this DriveItem item)
    {
        string path = "";

        if (item?.ParentReference == null)
        {
            return path;
        }

        if (item.ParentReference?.Path == null)
        {
            return string.Empty;
        }

        // Returns the part after "root:/" when present, and the empty string otherwise. For
        // example, "/drive/root:/a/b" gives "a/b".
        int index = item.ParentReference.Path.IndexOf("root:/");
        if (index >= 0)
        {
            path = item.ParentReference.Path.Remove(0, index + 6);
        }

        return path;
    }

    /// <summary>
    /// Returns a Path of the drive item
    /// </summary>
    public static string GetPath(this DriveItem item)
    {
        string path = "root:";
        // When "root:" is missing, IndexOf returns -1 and the result is 4 rather than 0, so the
        // first four characters of the path are dropped. For example, "/drive/root:/a" gives index
        // 12, and the folder part becomes "a".
        int index = item?.ParentReference?.Path?.IndexOf(path) + path.Length ?? 0;
        string tempPath = item?.ParentReference?.Path?[index..] ?? "";
        tempPath = tempPath.Replace("/", "\\");

        if (tempPath.StartsWith("\\"))
        {
            tempPath = tempPath[1..];
        }

        // Separators are turned into backslashes after Path.Combine because on non-Windows systems
        // Combine inserts '/'.
        return Path.Combine(tempPath, item?.Name ?? "").Replace("/", "\\");
    }

    /// <summary>
    /// Returns a last modified
    /// </summary>
    public static long GetLastWriteTimeAsMiliseconds(this DriveItem item)
    {
        if (item.LastModifiedDateTime == null)
        {
            return 0;
        }

        // A missing date returns 0, meaning the Unix epoch.
        DateTime dateTime = item.LastModifiedDateTime.GetValueOrDefault().UtcDateTime;
        return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Mark DriveItem as folder
    /// </summary>
    public static bool IsDriveFolder(this DriveItem driveItem)
    {
        // An item with neither Folder nor File is treated as a folder, so the two checks can both
        // be false only for items that have a File facet... no: such an item is a folder here and
        // not a file.
        return driveItem.Folder != null || (driveItem.Folder == null && driveItem.File == null);
    }

    /// <summary>
    /// Mark DriveItem as file
    /// </summary>
    public static bool IsDriveFile(this DriveItem driveItem)
    {
        return driveItem.File != null;
    }

    /// <summary>
    /// Returns a Unescaped WebUrl property from Drive
    /// </summary>
    public static string WebUrlUnescape(this Drive drive)
    {
        Uri uriForWebUrl = new Uri(drive.WebUrl );
        // Trailing and leading slashes are trimmed before unescaping, so "%2F" decoded into a
        // slash at either end survives.
        return Uri.UnescapeDataString(uriForWebUrl.ToString().Trim(new char[] { '/' }));
    }
}
