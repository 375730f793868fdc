/*
 * Collects the properties of a SharePoint site, including its owner, design, navigation and group
 * links. It is a plain property bag with no JsonProperty attributes, unlike the surrounding DTOs.
 */
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure.Extension;
using OfficeDevPnP.Core.Sites;
using System;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class SharePointSiteDetails
    {
        public string DisplayName { get; set; }
        /// <summary>
        /// Null when no group id is set; HubSiteId is nullable in the same way.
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
        /// <summary>
        /// Reuses SiteUserMetadata, the same user shape that SitePermissionMetadata uses for
        /// members and owners.
        /// </summary>
        public SiteUserMetadata Owner { get; set; }
        public bool ShareByEmailEnabled { get; set; }
        public Guid? HubSiteId { get; set; }
        public string Classification { get; set; }
        public string SiteLogoUrl { get; set; }
        public string WelcomePage { get; set; }
        /// <summary>
        /// Permissions are held here as one string rather than as a SitePermissionMetadata object.
        /// </summary>
        public string Permisssions { get; set; }
        public SharePointSiteType SiteType { get; set; }
        public bool IsPublic { get; set; }
        public string Alias { get; set; }
        public CommunicationSiteDesign SiteDesign { get; set; }
        public string SiteDesignId { get; set; }
        public NavigationItem Navigation { get; set; }
        public bool IsPersonal { get; set; }
    }
}
