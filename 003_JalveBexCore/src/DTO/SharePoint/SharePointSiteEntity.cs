/*
 * Holds a SharePoint site's URL, name, description, ids and whether it is a team site; GroupId may
 * be null.
 */
namespace JalveBex.Core.DTO.SharePoint;

public class SharePointSiteEntity
{
    public string WebUrl { get; set; }

    public string DisplayName { get; set; }

    public Guid? GroupId { get; set; }

    public string Description { get; set; }

    public string ExternalSourceId { get; set; }

    public string ExternalParentSourceId { get; set; }

    public bool IsTeamSite { get; set; }
}
