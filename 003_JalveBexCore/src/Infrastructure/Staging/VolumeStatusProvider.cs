/*
 * Maps a staging path to the logical drive root that holds it and reports that drive's free and
 * total space. From builds a new status, or returns null when no root matches. Refresh updates an
 * existing status in place from the same drive.
 */
using System.IO;
using System.Linq;
using JalveBex.Core.Services.StagingMonitor;

namespace JalveBex.Core.Infrastructure.Staging;

public class VolumeStatusProvider : IVolumeStatusProvider
{
    public VolumeStatus? From(string stagingPath)
    {
        string? volumePath = ResolveVolumePath(stagingPath);

        if (volumePath == null)
            return null;

        DriveInfo driveInfo = new(volumePath);

        return new VolumeStatus
        {
            VolumePath = volumePath,
            FreeSpace = driveInfo.AvailableFreeSpace,
            TotalSpace = driveInfo.TotalSize,
            LastTimeNeeded = System.DateTime.UtcNow
        };
    }

    /// <summary>
    /// For example, with roots / and /data, the path /data/staging resolves to /data, while
    /// /database resolves to /.
    /// </summary>
    private static string? ResolveVolumePath(string stagingPath)
    {
        // Longest root first, so the most specific prefix wins; whole path segments are matched.
        // StartsWith here is culture-sensitive and case-sensitive.
        return Directory.GetLogicalDrives()
            .OrderByDescending(s => s.Length)
            .FirstOrDefault(drive => (stagingPath + Path.DirectorySeparatorChar).StartsWith(drive.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Mutates and returns the same instance and leaves LastTimeNeeded unchanged.
    /// </summary>
    public VolumeStatus Refresh(VolumeStatus volumeStatus)
    {
        DriveInfo driveInfo = new(volumeStatus.VolumePath);
        volumeStatus.TotalSpace = driveInfo.TotalSize;
        volumeStatus.FreeSpace = driveInfo.AvailableFreeSpace;

        return volumeStatus;
    }
}
