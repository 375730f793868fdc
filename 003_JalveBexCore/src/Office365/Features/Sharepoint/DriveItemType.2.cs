/*
 * Distinguishes drive items as files or folders; File is 0 and Folder is 1.
 */
namespace JalveBex.Core.Office365.Features.SharePoint
{
    internal enum DriveItemType
    {
        File,
        Folder
    }
}
