/*
 * Holds a SharePoint site's identity, dates, template, appearance, ownership, permissions and
 * navigation as plain properties. SiteUserMetadata describes a single user or principal, and
 * SitePermissionMetadata gathers the member, visitor and owner group ids and the user and group
 * lists.
 */
using System;
using System.Collections.Generic;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure.Extension;
using Microsoft.SharePoint.Client.Utilities;
using PnP.Framework.Sites;

namespace JalveBex.Core.Selridor.DTO;

public class SiteMetadata : IMetadata
{
    /// <summary>
    /// Starts true, so a new instance keeps parent-site permissions unless it is set to false.
    /// </summary>
    public bool UseSamePermissionsAsParentSite { get; set; } = true;
    public string DisplayName { get; set; }
    /// <summary>
    /// GroupId and HubSiteId are nullable, so null stands for no value.
    /// </summary>
    public Guid? GroupId { get; set; }
    public string ParentSiteId { get; set; }
    public string SiteId { get; set; }
    public DateTime CreatedDateTime { get; set; }
    public DateTime LastModifiedDateTime { get; set; }
    public string Description { get; set; }
    public string WebTemplate { get; set; }
    public uint Language { get; set; }
    /// <summary>
    /// Starts as an empty string, not null, unlike the other string properties.
    /// </summary>
    public string WebUrl { get; set; } = string.Empty;
    public SiteUserMetadata Owner { get; set; }
    public bool ShareByEmailEnabled { get; set; }
    public Guid? HubSiteId { get; set; }
    public string Classification { get; set; }
    public string SiteLogoUrl { get; set; }
    public string WelcomePage { get; set; }
    public SitePermissionMetadata Permissions { get; set; }
    public SharePointSiteType SiteType { get; set; }
    public bool IsPublic { get; set; }
    public string Alias { get; set; }
    public CommunicationSiteDesign SiteDesign { get; set; }
    public NavigationMetadata Navigation { get; set; }
    public string ServerRelativeUrl { get; set; }
    public bool IsPersonal { get; set; }
}

/// <summary>
/// One user or principal entry, used for the site owner and for members, owners, administrators and
/// group users.
/// </summary>
public class SiteUserMetadata
{
    public string DisplayName { get; set; }

    public string MailNickname { get; set; }

    public string GivenName { get; set; }

    public string Surname { get; set; }

    public string Id { get; set; }

    public string Email { get; set; }

    public string Title { get; set; }

    public string UserPrincipalName { get; set; }

    /// <summary>
    /// PrincipalType comes from the SharePoint client utilities and marks what kind of principal
    /// the entry is.
    /// </summary>
    public PrincipalType PrincipalType { get; set; }

    public string LoginName { get; set; }

    /// <summary>
    /// Nullable, so null means the admin flag was not filled.
    /// </summary>
    public bool? IsSiteAdmin { get; set; }
}

/// <summary>
/// The group ids are ints that stay 0 until set, and none of the collections has an initialiser, so
/// each stays null until assigned.
/// </summary>
public class SitePermissionMetadata
{
    public int MembersGroupId { get; set; }
    public int VisitorsGroupId { get; set; }
    public int OwnersGroupId { get; set; }
    public ICollection<SiteUserMetadata> Members { get; set; }
    public ICollection<SiteUserMetadata> Owners { get; set; }
    public ICollection<SiteGroupMetadata> SiteGroups { get; set; }
    public ICollection<SiteUserMetadata> Administrators { get; set; }
}
