/*
 * Describes one site asset, with its version, identifiers, type, name, size, title, URL and
 * last-modified time. IsFile is computed from AssetType on each read rather than stored.
 */
using System;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class SiteAsset
    {
        public string Version { get; set; }

        public string UniqueId { get; set; }

        public string ParentId { get; set; }

        public AssetType AssetType { get; set; }

        public string Name { get; set; }

        public long FileSize { get; set; }

        public string Title { get; set; }

        public string ServerRelativeUrl { get; set; }

        public DateTime LastModifiedDateTime { get; set; }

        public bool IsFile => AssetType == AssetType.File;
    }
}
