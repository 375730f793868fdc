/*
 * Builds a VolumeStatus from a staging path, or a refreshed one from an existing status.
 */
using JalveBex.Core.Services.StagingMonitor;

namespace JalveBex.Core.Infrastructure.Staging
{
    public interface IVolumeStatusProvider
    {
        VolumeStatus From(string stagingPath);
        VolumeStatus Refresh(VolumeStatus volumeStatus);
    }
}
