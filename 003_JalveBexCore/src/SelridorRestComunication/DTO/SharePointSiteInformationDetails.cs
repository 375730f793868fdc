/*
 * Models a SharePoint site's permission state. SitePermissionMetadata gathers role definitions,
 * role assignments, the ids of the member, visitor and owner groups, and lists of members, owners
 * and site groups. Role assignments link a principal id to role definition bindings, and groups
 * carry their users as SiteUserMetadata.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.ViewModel;
using JalveBex.Core.ViewModel;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class SitePermissionMetadata
    {
        public List<SiteRole> RoleDefinitions { get; set; }

        public List<RoleAssignmentBinding> RoleAssignments { get; set; }

        /// <summary>
        /// The three group ids are plain ints and default to 0 when unset.
        /// </summary>
        public int MembersGroupId { get; set; }

        public int VisitorsGroupId { get; set; }

        public int OwnersGroupId { get; set; }

        public ICollection<SiteUserMetadata> Members { get; set; }

        public ICollection<SiteUserMetadata> Owners { get; set; }

        public ICollection<SiteGroupMetadata> SiteGroups { get; set; }

    }

    public class SiteRole
    {
        public long Id { get; set; }
        
        public long PermissionHigh { get; set; }
        
        public long PermissionLow { get; set; }
        
        /// <summary>
        /// Kept as the SharePoint client RoleType enum here, while RoleDefinitionBinding stores its
        /// RoleKindType as a plain int.
        /// </summary>
        public Microsoft.SharePoint.Client.RoleType RoleKindType { get; set; }

        public string Description { get; set; }
        
        public string Name { get; set; }
        
        public int Order { get; set; }
    }

    public class RoleAssignmentBinding
    {
        public int PrincipalId
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as an empty list, so bindings can be added to a new instance without a null
        /// check.
        /// </summary>
        public List<RoleDefinitionBinding> Bindings { get; set; } = new List<RoleDefinitionBinding>();
    }

    public class RoleDefinitionBinding
    {
        /// <summary>
        /// A long, the same type as SiteRole.Id.
        /// </summary>
        public long RoleDefinitionId
        { get; set; }

        public int RoleKindType { get; set; }
    }

    public class SiteUserMetadata
    {
        public string DisplayName { get; set; }
        public string MailNickname { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        
        public string Id { get; set; }

        public string Email { get; set; }

        public string LoginName { get; set; }

        public string Title { get; set; }
        
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// Uses the SharePoint client PrincipalType enum to tell which kind of principal this entry
        /// is.
        /// </summary>
        public Microsoft.SharePoint.Client.Utilities.PrincipalType PrincipalType { get; set; }

        public bool IsSiteAdmin { get; set; }
    }

    public class SiteGroupMetadata
    {  
        
        public SiteGroupType GroupType { get; set; }
        
        public int Id { get; set; }
        
        public string Title { get; set; }

        public string LoginName { get; set; }

        public string OwnerTitle { get; set; }

        public string Description { get; set; }
        
        /// <summary>
        /// Not initialized, so Users is null until it is set, unlike Bindings above.
        /// </summary>
        public List<SiteUserMetadata> Users { get; set; }

    }
}
