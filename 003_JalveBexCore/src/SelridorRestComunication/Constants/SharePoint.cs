/*
 * Holds path segments for site endpoints; GetSiteEndPoint is a composite format string, so
 * string.Format with "abc" gives "sites/abc/metadata".
 */
namespace JalveBex.Core.SelridorRestComunication.Constants
{
    public static class SharePoint
    {
        public const string SitesBaseEndPoint = "sites";
        public const string Children = "children";
        public const string RootDirectory = "root-directory";

        public const string SitesMetadataEndPoint = "sites/metadata";
        public const string GetSiteEndPoint = "sites/{0}/metadata";
        public const string PageSitesEndPoint = "sitepages";
    }
}
