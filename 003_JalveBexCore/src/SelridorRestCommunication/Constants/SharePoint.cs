/*
 * Relative endpoint paths for SharePoint requests to the Selridor server.
 */
namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    public static class SharePoint
    {

        public const string SitesBaseEndPoint = "sites";
        public const string Children = "children";
        public const string RootDirectory = "root-directory";
        public const string SitesMetadataEndPoint = "sites/metadata";
        /// <summary>
        /// A composite format string: string.Format with a site identifier fills {0}, so "abc"
        /// gives "sites/abc/metadata".
        /// </summary>
        public const string GetSiteEndPoint = "sites/{0}/metadata";
        public const string PageSitesEndPoint = "sitepages";
    }
}
