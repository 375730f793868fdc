/*
 * Carries a SharePoint site's descriptive and configuration data, such as URLs, template,
 * language, owner, hub, design and navigation, as one object behind the IMetadata interface. Every
 * member is a settable property with no logic, so how it is filled and read depends entirely on
 * the code that builds or consumes it.
 */
using System;
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.Infrastructure.Extension;
using Microsoft.Online.SharePoint.TenantAdministration;
using OfficeDevPnP.Core.Sites;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class SiteMetadata : IMetadata
    {
        public string DisplayName { get; set; }
        /// <summary>
        /// Nullable, so an absent group id stays distinct from Guid.Empty; HubSiteId follows the
        /// same pattern.
        /// </summary>
        public Guid? GroupId { get; set; }
        public string ParentSiteId { get; set; }
        public string SiteId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime LastModifiedDateTime { get; set; }
        public string WebUrl { get; set; }
        public string Description { get; set; }
        public string WebTemplate { get; set; }
        public uint Language { get; set; }
        public SiteUserMetadata Owner { get; set; }
        public bool ShareByEmailEnabled { get; set; }
        public Guid? HubSiteId { get; set; }
        public string Classification { get; set; }
        public string SiteLogoUrl { get; set; }
        public string WelcomePage { get; set; }
        public string Permissions { get; set; }
        public SharePointSiteType SiteType { get; set; }
        public bool IsPublic { get; set; }
        public string Alias { get; set; }
        /// <summary>
        /// SiteDesign uses the PnP CommunicationSiteDesign enum, while SiteDesignId keeps a
        /// separate string id.
        /// </summary>
        public CommunicationSiteDesign SiteDesign { get; set; }
        public string SiteDesignId { get; set; }
        public NavigationMetadata Navigation { get; set; }
        public bool IsPersonal { get; set; }
    }
}
