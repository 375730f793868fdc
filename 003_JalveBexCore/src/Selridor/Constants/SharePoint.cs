/*
 * Route segments for an item's children and root directory.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class SharePoint
    {
        public const string Children = "children";
        public const string RootDirectory = "root-directory";
    }
}
