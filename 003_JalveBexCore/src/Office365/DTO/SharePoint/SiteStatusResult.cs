/*
 * Pairs a site's id and web URL with its status.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint;

public class SiteStatusResult
{
    public string SiteId { get; set; }
    public SiteStatus Status { get; set; }
    public string WebUrl { get; set; }
}
