using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services.Api
{
    /// <summary>
    /// Sends the tenant's groups to CloudProtected; with onlyTeamsGroup set, only groups backing
    /// Teams are imported.
    /// </summary>
    public interface IGroupsSynchronizationService
    {
        /// <summary>
        /// Synchronize groups AD with the target tenant in CloudProtected
        /// </summary>
        /// <param name="cloudTask">The task instance associated to this backup.</param>
        /// <param name="restService">Cloud Rest Service, to call CloudProtected.</param>
        /// <param name="groupRequestsAsyncEnumerable">Groups to synchronize requested by the service</param>
        /// <returns>The results to show in the Agent UI screen</returns>
        public Task<JobResult> ImportCloudGroupsAsync(
            ICloudTask cloudTask,
            ICloudRestService restService,
            IAsyncEnumerable<Office365GroupRequest> groupRequestsAsyncEnumerable,
            bool onlyTeamsGroup = false);
    }
}
