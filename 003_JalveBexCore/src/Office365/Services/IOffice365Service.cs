/*
 * Imports Office 365 users, groups and sites for an import task through a supplied Graph provider.
 * Users and groups stream back as async sequences, while sites come back as one awaited result and
 * also take an error handler. The service is a feature service provider and is released through
 * async disposal.
 */
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.TaskDetails;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services;
public interface IOffice365Service : JalveBex.Core.Feature.IServiceProvider, IAsyncDisposable
{
  IAsyncEnumerable<Office365GroupRequest> ImportGroupsAsync(IImportTaskDetails taskDetails, IMSGraphProvider graphProvider, bool onlyTeamsGroup);

  Task<SharePointSiteResult<SharePointSiteRequest>> ImportSitesAsync(IImportTaskDetails taskDetails, IMSGraphProvider graphProvider, ErrorHandler errorHandler);

  IAsyncEnumerable<SelridorUserRequest> ImportUsersAsync(IImportTaskDetails taskDetails, IMSGraphProvider graphProvider);
}
