using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api
{
	/// <summary>
	/// Contract to resolve configuration for the agent, needed to execute tasks.
	/// </summary>
	public interface IConfigurationService : IDisposable
	{
		/// <summary>
		/// Resolves configuration
		/// </summary>
		/// <param name="fileConfiguration">The file configuration object where the configuration is first obtained from.</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>
		/// The configuration object with all needed contracts.
		/// </returns>
		public Task<Configuration> ResolveConfigurationAsync(AgentConfig fileConfiguration, CancellationToken cancellationToken);
	}
}
