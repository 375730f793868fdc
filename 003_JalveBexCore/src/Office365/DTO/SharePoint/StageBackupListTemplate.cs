/*
 * Stage record for a list template. It holds no SharePoint or Graph object: the external source id
 * is passed in directly, and all six values are fixed at construction.
 */
using JalveBex.Core.Office365.Providers.StageProviders;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class StageBackupListTemplate : Providers.StageProviders.IStageObject
{
    public StageBackupListTemplate(string externalSourceId, bool backedUp, string guid, string versionGuid,
        string stageFilename, long size)
    {
        ExternalSourceId = externalSourceId;
        BackedUp = backedUp;
        Guid = guid;
        VersionGuid = versionGuid;
        StageFilename = stageFilename;
        Size = size;
    }

    public string ExternalSourceId { get; }
    public bool BackedUp { get; }
    public string Guid { get; }
    public string VersionGuid { get; }
    public long Size { get; }
    public string StageFilename { get; }
}
