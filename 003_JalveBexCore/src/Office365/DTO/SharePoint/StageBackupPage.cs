/*
 * Stage record for a SharePoint site page, holding the page, its change type, the staged file
 * name, GUIDs, size and a Skipped flag that defaults to false.
 */
using JalveBex.Core.Office365.Providers.StageProviders;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class StageBackupPage : Providers.StageProviders.IStageObject
{
    public StageBackupPage(SitePage page, ChangeType action, bool backup, string guid, string versionGuid,
        string stageFilename, long size, bool skipped = false)
    {
        Page = page;
        Action = action;
        BackedUp = backup;
        Guid = guid;
        Size = size;
        VersionGuid = versionGuid;
        StageFilename = stageFilename;
        Skipped = skipped;
    }

    public SitePage Page { get; }
    public ChangeType Action { get; }
    /// <summary>
    /// Taken from the page on each read, so the page must be set before the stage interface's
    /// ExternalSourceId is used.
    /// </summary>
    public string ExternalSourceId => Page.ExternalSourceId;
    public bool BackedUp { get; }
    public string Guid { get; }

    public string VersionGuid { get; }
    public long Size { get; }
    public string StageFilename { get; }

    public bool Skipped { get; }
}
