/*
 * Holds one item's storage state. The constructor copies the shared fields from any
 * IStorageObject, while SessionId, BackupPath, MountPoint and CriticalException start null for
 * callers to set. SessionId and MountPoint match what a backup result reports.
 */
using System;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

public sealed class MicrofocusStorageObject : IStorageObject
{
    public bool BackedUp { get; set; }
    public string TempGuid { get; }
    public string Guid { get; set; }
    public string VersionGuid { get; set; }
    public bool IsNewFile { get; set; }
    public long Size { get; set; }
    public string SessionId { get; set; }
    public string BackupPath { get; set; }
    public string MountPoint { get; set; }
    public Exception CriticalException { get; set; }

    public MicrofocusStorageObject(IStorageObject storageObject)
    {
        BackedUp = storageObject.BackedUp;
        TempGuid = storageObject.TempGuid;
        Guid = storageObject.Guid;
        VersionGuid = storageObject.VersionGuid;
        IsNewFile = storageObject.IsNewFile;
        Size = storageObject.Size;
    }
}
