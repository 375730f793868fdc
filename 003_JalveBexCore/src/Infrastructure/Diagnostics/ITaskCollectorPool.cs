using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Infrastructure.Diagnostics
{
    public interface ITaskCollectorPool
    {
       /// <summary>
       /// Start collecting data in ITaskCollector object
       /// </summary>
       ITaskCollector Rent(string taskId, string featureId, CancellationTokenSource cancellationTokenSource);

        /// <summary>
        /// Save the data in ITaskCollector object
        /// </summary>
        Task DisposeTaskCollectorAsync(string taskId);
    }
}
