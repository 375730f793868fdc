/*
 * Immutable set of identifiers and paths that StorageProvider.GetReadStreamAsync uses to find one
 * stored version of an object.
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders;

public sealed class GuidStreamParameters
{
    public string Guid { get; }
    public string VersionGuid { get; }
    /// <summary>
    /// When this and BackupPath are both non-empty, reads go through the backup-based overload
    /// instead of the plain path.
    /// </summary>
    public string SessionId { get; }
    public string MountPoint { get; }
    public string BackupPath { get; }
    public string StagePath { get; }

    public GuidStreamParameters(string guid, string versionGuid, string sessionId, string mountPoint, string backupPath, string stagePath)
    {
        Guid = guid;
        VersionGuid = versionGuid;
        SessionId = sessionId;
        MountPoint = mountPoint;
        BackupPath = backupPath;
        StagePath = stagePath;
    }
}
