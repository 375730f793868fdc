/*
 * Holds a SharePoint site group's id, title, description and users; HasUsers is false when Users
 * is null or empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class SiteGroupMetadata
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<SiteUserMetadata> Users { get; set; }
        public bool HasUsers => Users?.Any() ?? false;
    }
}
