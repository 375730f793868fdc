using System;
using System.Threading;

namespace JalveBex.Core.Infrastructure.Updater
{
    /// <summary>
    /// use Klient Selridor.Do set progress on current task proccess
    /// </summary>
    public interface IProgressUpdater : IDisposable
    {
        /// <summary>
        /// Time of the last update the server accepted, or of Start if none was accepted yet.
        /// </summary>
        DateTime LastUpdate { get; }

        long Progress { get; }

        /// <summary>
        /// Resets progress to zero and resends it on a timer every refresh period, 30 s by default,
        /// until it reaches 100.
        /// </summary>
        void Start(CancellationTokenSource tokenSource, string taskGuid, int millisecondsRefreshPeriod = 30000);
        /// <summary>
        /// Update progres of current task proces on Selridor
        /// </summary>
        /// <param name="progress">int %, if progress allready exist and equals 100 its previent retry</param>
        void UpdateProgress(long progress);
    }
}
