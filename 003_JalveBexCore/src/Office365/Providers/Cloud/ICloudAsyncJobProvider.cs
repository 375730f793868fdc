using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.Enum;

using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.Cloud
{
    /// <summary>
    /// Provider that handles all the requests related to backup's async jobs.
    /// </summary>
    public interface ICloudAsyncJobProvider
    {
        /// <summary>
        /// Fetches a service job by its Id.
        /// </summary>
        /// <param name="jobId">Job Id of the backup created</param>
        /// <returns>The details of the backup</returns>
        Task<Status> GetAsyncJobAsync(string jobId, CancellationToken cancellationToken);
    }
}
