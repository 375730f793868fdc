/*
 * Agent-only server calls on top of the public API: registering and removing users, groups and
 * sites, assigning them to services, syncing service providers, and signalling start, heartbeat
 * and config refresh.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services;

using System.Collections.Immutable;
using System.Net.Http;

namespace JalveBex.Core.Selridor
{
    public interface ISelridorRestService : IPublicSelridorRestService
    {
        /// <summary>
        /// The add, delete, assign and undelete calls report success as a bool rather than
        /// returning a record.
        /// </summary>
        Task<bool> AddSelridorUserAsync(SelridorUserRequest request);
        /// <summary>
        /// The onlyTeamsGroup flag applies to the whole batch, and the token defaults to none.
        /// </summary>
        Task<bool> AddGroupsAsync(IEnumerable<Office365GroupRequest> request, bool onlyTeamsGroup,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends the local service registrations with the saved settings, and returns the server's
        /// registrations and the remote agent configuration together as one tuple.
        /// </summary>
        Task<(ImmutableArray<ServiceProviderRegistration>, RemoteAgentConfig)> SyncServiceProviderConfigurationAsync(
            ImmutableArray<ServiceProviderRegistration> services, SelridorSettings selridorSettings,
            CancellationToken cancellationToken = default);

        Task<bool> DeleteSelridorUserAsync(string selridorUserGuid);
        Task<bool> AddSelridorUserToServiceAsync(string selridorUserGuid, string serviceConfigGuid);
        Task<bool> UndeleteSelridorUserToServiceAsync(string selridorUserGuid);

        Task<bool> DeleteMicrosoft365GroupAsync(string selridorGroupGuid);
        Task<bool> AddSelridorGroupToServiceAsync(string selridorGroupGuid, string serviceConfigGuid);
        Task<bool> UndeleteSelridorGroupToServiceAsync(string selridorUserGuid);

        Task<bool> DeleteSelridorSiteAsync(string selridorSiteGuid);
        Task<bool> AddSelridorSiteToServiceAsync(string selridorSiteGuid, string serviceConfigGuid);
        Task<bool> UndeleteSelridorSiteToServiceAsync(string selridorUserGuid);

        /// <summary>
        /// The start, heartbeat and refresh calls are keyed by the agent GUID.
        /// </summary>
        Task SignalAgentStartingAsync(string agentGuid);

        Task<DTO.HeartBeatDetails> SendHeartbeatAsync(string agentGuid);

        /// <summary>
        /// This is the only agent call here that takes an optional nullable token.
        /// </summary>
        Task<RemoteAgentConfig> RefreshAgentConfigAsync(string agentGuid,CancellationToken? token = default);
    }
}
