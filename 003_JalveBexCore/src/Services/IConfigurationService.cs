/*
 * Saves, reads by server IP and deletes Selridor settings, and asynchronously resolves the runtime
 * configuration from the agent file configuration.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
public interface IConfigurationService : IDisposable
{
  void DeleteSettings(SelridorSettings settings);

  SelridorSettings GetSettings(string serverIp);

  SelridorSettings SaveSettings(SelridorSettings settings);

  Task<Configuration> ResolveConfigurationAsync(AgentConfig fileConfiguration, CancellationToken? cancellationToken = null);
}
