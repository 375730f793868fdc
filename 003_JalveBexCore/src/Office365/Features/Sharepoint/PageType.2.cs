/*
 * Page type strings; both values contain a space and capital letters.
 */
namespace JalveBex.Core.Office365.Features.SharePoint
{
    internal static class PageType
    {
        public const string SitePage = "Site Page";
        public const string WikiPage = "Wiki Page";
    }
}
