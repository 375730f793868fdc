/*
 * Describes an object after storage and turns it into a ConfirmationSaveFileRequest. StorageObject
 * is the basic implementation, and it creates identifiers when none are given. The interface's
 * default conversion adds session, backup path and mount point only when the instance is a
 * MicrofocusStorageObject.
 */
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

public interface IStorageObject
{
    public bool BackedUp { get; set; }
    public string TempGuid { get; }
    public string Guid { get; }
    public string VersionGuid { get; }
    public bool IsNewFile { get; }
    public long Size { get; }
    /// <summary>
    /// For any implementation other than MicrofocusStorageObject, the cast yields null, so the last
    /// three request arguments are null.
    /// </summary>
    public ConfirmationSaveFileRequest ToConfirmationSaveFileRequest()
    {
        MicrofocusStorageObject storageObject = this as MicrofocusStorageObject;
        return new ConfirmationSaveFileRequest(
            BackedUp,
            TempGuid,
            Guid,
            VersionGuid,
            IsNewFile,
            Size,
            storageObject?.SessionId,
            storageObject?.BackupPath,
            storageObject?.MountPoint
        );
    }
}

public class StorageObject : IStorageObject
{
    public bool BackedUp { get; set; }
    public string TempGuid { get; }
    public string Guid { get; }
    public string VersionGuid { get; }
    public bool IsNewFile { get; }
    public long Size { get; }

    public StorageObject(bool backedUp, string tempGuid, string guid, string versionGuid, long size)
    {
        BackedUp = backedUp;
        TempGuid = tempGuid;
        // A null guid marks a new file. A fresh Guid string is generated for it, and IsNewFile
        // below is computed from the original argument, so it is true.
        Guid = guid ?? System.Guid.NewGuid().ToString();
        // A null versionGuid gets its own new Guid, independent of whether guid was supplied.
        VersionGuid = versionGuid ?? System.Guid.NewGuid().ToString();
        IsNewFile = guid == null;
        Size = size;
    }
}
