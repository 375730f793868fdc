/*
 * Pushes protected-entity records (users, teams, groups, SharePoint sites and their metadata) to
 * the cloud agent API, and reads site metadata back from it. Each TryAdd method maps its request
 * DTOs into the cloud client's models and posts them in one call. Any exception is logged and
 * turned into false, so callers branch on the result instead of catching. Reading site metadata
 * has no such guard, so its failures reach the caller. All mapping goes through one CloudMapper,
 * which the constructor creates with the same logger.
 */
namespace JalveBex.Core.Office365.Providers.Cloud
{
    using System.Threading;
    using System.Threading.Tasks;
    using JalveBex.Core.Cloud;
    using JalveBex.Core.Infrastructure.Extensions;
    using JalveBex.Core.Infrastructure.Helpers;
    using JalveBex.Core.Selridor.DTO.Request;
    using JalveBex.Core.Selridor.DTO.Request.SharePoint;
    using JalveBex.Core.Selridor.DTO.Request.Teams;
    using JalveBex.Core.Office365.DTO;
    using JalveBex.Core.Office365.DTO.Graph;
    using JalveBex.Core.Office365.Mappers;
    using Serilog;
    using CloudMetadata = JalveBex.Core.Cloud.Models.MetadataDTO;
    using UserDTO = JalveBex.Core.Cloud.Models.UserDTO;
    using DTOMetadata = JalveBex.Core.Selridor.DTO.SiteMetadata;

    public class CloudEntityProvider : ICloudEntityProvider
    {
        private readonly CloudClient _cloudClient;
        private readonly CloudMapper _cloudMapper;
        private ILogger Logger { get; }

        public CloudEntityProvider(CloudClient cloudClient, CloudMapper.Factory cloudMapperFactory, ILogger logger)
        {
            _cloudClient = cloudClient;
            // The mapper is built from the factory for each provider, so it logs through the same
            // logger as the provider.
            _cloudMapper = cloudMapperFactory(logger);
            Logger = logger;
        }

        /// <summary>
        /// All users go out in one POST, and an empty sequence still sends an empty list. The
        /// method returns true only when the request finished without throwing.
        /// </summary>
        public async Task<bool> TryAddUsersAsync(IEnumerable<UserRequest> request, CancellationToken token = default)
        {
            try
            {
                await _cloudClient.Api.Agent.ProtectedEntity.Tallatixuser
                    .PostAsync(
                        request.Select(x => new UserDTO
                        {
                            Email = x.Email,
                            ExternalSourceId = x.ExternalSourceId,
                            FirstName = x.FirstName,
                            LastName = x.LastName,
                            UserPurpose = Enum.GetName(typeof(UserPurpose), x.UserPurpose),
                        })
                            .ToList(), null, token);
                return true;
            }
            catch (Exception exception)
            {
                Logger.DebugWithSource(exception, "has thrown an exception", nameof(CloudEntityProvider), nameof(TryAddUsersAsync));
                return false;
            }
        }

        /// <summary>
        /// Posts the team's guid and its metadata as a single record. A failure is logged at debug
        /// level and reported as false.
        /// </summary>
        public async Task<bool> TryAddTeamMetadataAsync(TeamsRequest request, CancellationToken token = default)
        {
            try
            {
                await _cloudClient.Api.Agent.ProtectedEntity.Teams.Metadata
                    .PostAsync(new CloudMetadata() 
                    {
                        Guid = request.Guid,
                        Metadata = request.Metadata
                    }, null, token);
                return true;
            }
            catch (Exception exception)
            {
                Logger.DebugWithSource(exception, "has thrown an exception", nameof(CloudEntityProvider), nameof(TryAddTeamAsync));
                return false;
            }
        }

        public async Task<bool> TryAddTeamAsync(IEnumerable<Office365GroupRequest> requests, CancellationToken token = default)
        {
            try
            {
                var builder = _cloudClient.Api.Agent.ProtectedEntity.Teams;
                // Teams and groups are posted as a JSON stream of the mapped list, not as typed
                // models. The whole list is materialized before it is serialized.
                var stream = await SerializationHelper
                    .CollectionToJsonStream(requests.Select(r => _cloudMapper.Map(r)).ToList(), token);
                await builder.PostAsync(stream, null, token);
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the metadata and site calls, failures here are logged at error level.
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(CloudEntityProvider), nameof(TryAddTeamAsync));
                return false;
            }
        }

        /// <summary>
        /// There is no try/catch here, so an API error or a cancellation reaches the caller. The
        /// response is mapped into the Selridor SiteMetadata DTO.
        /// </summary>
        public async Task<DTOMetadata> GetSiteMetadataAsync(string guid, CancellationToken token = default)
        {
            var metdataFromApi = await _cloudClient.Api.Agent.ProtectedEntity.Site[guid].Metadata.GetAsync(null,
                token);
            return _cloudMapper.Map(metdataFromApi);
        }

        public async Task<bool> TryAddSiteMetadataAsync(SiteSharePointRequest request,
            CancellationToken token = default)
        {
            try
            {
                await _cloudClient.Api.Agent.ProtectedEntity.Site.Metadata.PostAsync(new CloudMetadata
                {
                    Metadata = request.SiteMetadata,
                    Guid = request.Guid
                }, null, token);
                return true;
            }
            catch (Exception e)
            {
                Logger.DebugWithSource(e, "has thrown an exception", nameof(CloudEntityProvider), nameof(TryAddSiteMetadataAsync));
                return false;
            }
        }

        public async Task<bool> TryAddSiteAsync(IEnumerable<SharePointSiteRequest> requests, CancellationToken token = default)
        {
            try
            {
                // Sites are posted in one request as a typed list of mapped models, without the
                // stream step that teams and groups use.
                await _cloudClient.Api.Agent.ProtectedEntity.Site.PostAsync(requests.Select(req => _cloudMapper.Map(req)).ToList(), null, token);
                return true;
            }
            catch (Exception ex)
            {
                Logger.DebugWithSource(ex, "has thrown an exception", nameof(CloudEntityProvider), nameof(TryAddSiteAsync));
                return false;
            }
        }

        public async Task<bool> TryAddGroupAsync(IEnumerable<Office365GroupRequest> requests, CancellationToken token = default)
        {
            try
            {
                var builder = _cloudClient.Api.Agent.ProtectedEntity.Group;
                // Follows the same stream-based path as teams, but posts to the group endpoint.
                var stream = await 
                    SerializationHelper.CollectionToJsonStream(requests.Select(r => _cloudMapper.Map(r)).ToList(), token);
                await builder.PostAsync(stream, null, token);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(CloudEntityProvider), nameof(TryAddGroupAsync));
                return false;
            }
        }
        /// <summary>
        /// Delegate factory that creates a provider from a task guid and a logger.
        /// </summary>
        public delegate CloudEntityProvider Factory(string taskGuid, ILogger logger);
    }
}
