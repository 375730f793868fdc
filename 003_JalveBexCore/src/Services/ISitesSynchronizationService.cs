/*
 * Imports a SharePoint site result fetched from Office 365 into Selridor for an import task
 * through the given REST service, and reports a JobResult.
 */
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.TaskDetails;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;

public interface ISitesSynchronizationService
{
  Task<JobResult> ImportCloudSitesAsync(
      IImportTaskDetails taskDetails,
      ISelridorRestService selridorRestService,
      SharePointSiteResult<SharePointSiteRequest> cloudSites);
}
