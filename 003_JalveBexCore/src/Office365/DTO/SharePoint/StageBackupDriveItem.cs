/*
 * Describes a drive item after it has been written to the stage: the stage file name, object and
 * version GUIDs, size and backed-up flag, exposed through the stage-object interface with the
 * Graph item's id as ExternalSourceId.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StageProviders;
using Microsoft.Graph;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class StageBackupDriveItem : Providers.StageProviders.IStageObject
{
    public StageBackupDriveItem(Drive drive, DriveItem driveItem, Office365ChangeType action, bool backup, string guid,
        string versionGuid,
        string stageFilename, long size, List<ProtectedObjectDetails> containersToReProcess = null,
        Exception exception = null)
    {
        Drive = drive;
        DriveItem = driveItem;
        Action = action;
        BackedUp = backup;
        Guid = guid;
        Size = size;
        Exception = exception;
        VersionGuid = versionGuid;
        StageFilename = stageFilename;
        ContainersToReProcess = containersToReProcess;
    }

    public Drive Drive { get; }
    public DriveItem DriveItem { get; }
    public Office365ChangeType Action { get; }
    /// <summary>
    /// Reads DriveItem.Id on each access, so a null DriveItem throws here rather than in the
    /// constructor.
    /// </summary>
    public string ExternalSourceId => DriveItem.Id;
    public bool BackedUp { get; }
    public string Guid { get; }

    public string VersionGuid { get; }

    public long Size { get; }
    public string StageFilename { get; }
    public Exception Exception { get; }
    /// <summary>
    /// Stored from a List but exposed read-only; it stays null when the constructor argument is
    /// omitted.
    /// </summary>
    public IReadOnlyList<ProtectedObjectDetails> ContainersToReProcess { get; }

    /// <summary>
    /// True only for a Graph ServiceException matching "itemNotFound"; here the exception itself is
    /// public as well.
    /// </summary>
    public bool ShouldBeDeleted => Exception is ServiceException { } serviceException &&
                                   serviceException.IsMatch("itemNotFound");
}
