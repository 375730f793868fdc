/*
 * Imports an async stream of Office 365 user requests into Selridor for an import task through the
 * given REST service, and reports a JobResult.
 */
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.TaskDetails;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;

public interface IUsersSynchronizationService
{
  Task<JobResult> ImportCloudUsersAsync(
      IImportTaskDetails taskDetails,
      ISelridorRestService selridorRestService,
      IAsyncEnumerable<SelridorUserRequest> cloudUsers);
}
