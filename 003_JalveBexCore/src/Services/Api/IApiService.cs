using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api
{
    /// <summary>
    /// Common interface to Cloud Protected API
    /// </summary>
	public interface IApiService : IDisposable
	{
		/// <summary>
		/// Gets the server version.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>
		/// Server version as string.
		/// </returns>
		Task<string> GetServerVersionAsync(CancellationToken cancellationToken);
	}
}
