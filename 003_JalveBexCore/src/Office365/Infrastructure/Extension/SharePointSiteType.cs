/*
 * SharePoint site kinds; BlankSite is 0, the default.
 */
namespace JalveBex.Core.Office365.Infrastructure.Extension;

public enum SharePointSiteType
{
    BlankSite,
    CommunicationSite,
    TeamNoGroup,
    TeamGroup,
    DocumentCenter,
    Other
}
