/*
 * Takes an async stream of Office 365 group requests, imports them for one task through the given
 * Selridor REST service with a Teams-only flag, and reports a JobResult.
 */
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.TaskDetails;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;

public interface IGroupsSynchronizationService
{
  Task<JobResult> ImportCloudGroupsAsync(
      IOffice365TaskDetails taskDetails,
      ISelridorRestService restService,
      IAsyncEnumerable<Office365GroupRequest> microsoft356GroupRequests,
      bool onlyTeamsGroup);
}
