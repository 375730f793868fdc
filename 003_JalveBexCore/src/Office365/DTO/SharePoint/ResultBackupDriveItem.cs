/*
 * Records how backing up one drive item ended: its drive and item, the change processed, whether
 * it was stored, and its size.
 */
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;
using System;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class ResultBackupDriveItem
{
    public ResultBackupDriveItem(Drive drive, DriveItem driveItem, Office365ChangeType action, bool backup = false, long size = 0,
        Exception exception = null)
    {
        Drive = drive;
        DriveItem = driveItem;
        Action = action;
        BackedUp = backup;
        Size = size;
        Exception = exception;
    }

    public Drive Drive { get; }

    public DriveItem DriveItem { get; }

    public Office365ChangeType Action { get; }

    public bool BackedUp { get; }

    public long Size { get; }

    private Exception Exception { get; }

    /// <summary>
    /// True only when the kept exception is a Graph ServiceException matching the "itemNotFound"
    /// code; a null or any other exception gives false. The exception is private, so this property
    /// is its only reader.
    /// </summary>
    public bool ShouldBeDeleted => Exception is ServiceException { } serviceException &&
                                   serviceException.IsMatch("itemNotFound");
}
