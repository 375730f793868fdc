/*
 * Gathers a site's permission picture: the numeric ids of its members, visitors and owners groups,
 * plus collections of members, owners, administrators and site groups.
 */
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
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
}
