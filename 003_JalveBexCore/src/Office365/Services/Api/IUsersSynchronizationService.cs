using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services.Api
{
    /// <summary>
    /// Sends the tenant users to CloudProtected as the enumerable yields them, and reports the
    /// result for the Agent UI.
    /// </summary>
    public interface IUsersSynchronizationService
    {
        /// <summary>
        /// Synchronize users from tenant with CloudProtected
        /// </summary>
        /// <param name="cloudTask">The task instance associated to this backup.</param>
        /// <param name="cloudRestService">The cloudProtected rest service instance</param>
        /// <param name="cloudUsers">Users requested by the service</param>
        /// <returns>The results to show in the Agent UI screen</returns>
        public Task<JobResult> ImportCloudUsersAsync(
            IImportCloudTask cloudTask,
            ICloudRestService cloudRestService,
            IAsyncEnumerable<UserRequest> cloudUsers);
    }
}
