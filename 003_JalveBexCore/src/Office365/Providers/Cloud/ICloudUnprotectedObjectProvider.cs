using JalveBex.Core.Selridor.DTO.Request;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.Cloud
{
    /// <summary>
    /// Reads and writes unprotected objects in CloudProtected; reads are paged by the size
    /// argument, which defaults to 100.
    /// </summary>
    public interface ICloudUnprotectedObjectProvider
    {
        /// <summary>
        /// Fetching all the unprotected objects in chunks of the given size as an async enumerable
        /// </summary>
        /// <param name="types"> Optional parameter which can be used to filter the type of unprotected objects.
        /// eg. use server > to get servers only</param>
        /// <param name="size">The optional size of items to fetch per batch.</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Async enumerable of Unprotected objects</returns>
        IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(IReadOnlyCollection<string> types, int size = 100, CancellationToken cancellationToken = default);

        /// <summary>
        /// Uploading all Unprotected objects to Selridor
        /// </summary>
        /// <param name="body">List of unprotected objects of type <see cref="UnprotectedObjectRequest"/></param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        Task<bool> SendUnprotectedObjectsAsync(IReadOnlyCollection<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default);
    }
}
