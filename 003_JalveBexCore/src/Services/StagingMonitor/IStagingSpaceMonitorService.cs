using System.Threading.Tasks;

namespace JalveBex.Core.Services.StagingMonitor
{
    /// <summary>
    /// Keeps staging work from filling the disk by holding callers until enough free space exists.
    /// </summary>
    public interface IStagingSpaceMonitorService
    {
        void Start();
        void Stop();
        /// <summary>
        /// Each staging path has its own minimum, so calls for different paths are checked
        /// separately.
        /// </summary>
        Task CheckAndWaitForStagingSpace(string stagingPath);

        /// <summary>
        /// Updates the minimum free space requirement for a staging path.
        /// </summary>
        void UpdateMinFreeSpace(string stagingPath, int stagingMinFree);
    }
}
