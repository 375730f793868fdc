/*
 * Pairs a SharePoint site page with the change type that brought it into backup.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class DetailsBackupPage
{
    public DetailsBackupPage(SitePage page, ChangeType action)
    {
        Page = page;
        Action = action;
    }

    public SitePage Page { get; }
    public ChangeType Action { get; }
}
