/*
 * Contract for SharePoint task details. Its default SiteExternalSourceId prefers the SiteId from a
 * site status result and otherwise falls back to the site DTO's external source id.
 */
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Office365.DTO.SharePoint;

namespace JalveBex.Core.Office365.TaskDetails;

public interface ISharePointTaskDetails : IOffice365TaskDetails
{
    string? GroupExternalSourceId { get; }

    string? SiteGuid { get; }

    SiteStatusResult? SiteStatus { get; set; }

    SiteDTO? Site { get; set; }

    public string? SiteExternalSourceId
    {
        get
        {
            if (SiteStatus != null)
            {
                return SiteStatus.SiteId;
            }

            return Site?.ExternalSourceId;
        }
    }
}
