/*
 * Records a site page's backup outcome: the change processed, whether it was stored, its size, and
 * a Skipped flag that is false unless passed.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class ResultBackupPage
{
    public ResultBackupPage(SitePage page, ChangeType action, bool backup, long size, bool skipped = false)
    {
        Page = page;
        Action = action;
        BackedUp = backup;
        Size = size;
        Skipped = skipped;
    }

    public SitePage Page { get; }

    public ChangeType Action { get; }

    public bool BackedUp { get; }

    public long Size { get; }

    public bool Skipped { get; }
}
