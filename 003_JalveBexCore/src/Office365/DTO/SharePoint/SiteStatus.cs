/*
 * Site states: NotFound is 0, followed by Provisioning, Ready and Error.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint;

public enum SiteStatus
{
    NotFound,
    Provisioning,
    Ready,
    Error
}
