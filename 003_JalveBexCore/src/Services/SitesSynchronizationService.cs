/*
 * Reconciles the SharePoint sites stored in the Selridor service with a site listing read from the
 * tenant, in four passes. It updates stored sites that match a cloud site carrying a group source
 * id, then adds cloud sites with no stored record. Next it deletes stored sites missing from a
 * fully read listing, and finally restores or links stored sites that are deleted or have no
 * service. Every pass counts attempts in JobResult.Total and successes in Success, pushing a
 * diagnostic counter of one per success. A FailTaskException ends the run; other errors are logged
 * and the next site follows.
 */
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.TaskDetails;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
// ReSharper disable NotAccessedPositionalProperty.Local
// ReSharper disable PartialTypeWithSinglePart
// ReSharper disable UnusedParameter.Local
// ReSharper disable NotAccessedField.Local
// ReSharper disable UnusedMember.Local
// ReSharper disable CoVariantArrayConversion
// ReSharper disable ClassNeverInstantiated.Local
namespace JalveBex.Core.Services;

public sealed class SitesSynchronizationService : ISitesSynchronizationService
{
	private ILogger Logger { get; }
	private readonly FeatureHelper _featureHelper;

	public SitesSynchronizationService(ILogger logger,FeatureHelper featureHelper)
	{
		Logger = logger;
		_featureHelper = featureHelper;
	}

	public async Task<JobResult> ImportCloudSitesAsync(IImportTaskDetails taskDetails, ISelridorRestService selridorRestService,
		SharePointSiteResult<SharePointSiteRequest> cloudSitesResult)
	{
		// Ids of every site in the listing, compared case-insensitively; the delete and assign
		// passes test stored sites against this set.
		var cloudSiteIds = new HashSet<string>(
			cloudSitesResult.Items.Select(s => s.SiteId),
			StringComparer.OrdinalIgnoreCase);

		// Only stored sites with no service or with this task's service take part in any pass.
		var importedSites = await selridorRestService.GetSharePointSitesAsync(taskDetails.CancellationSource.Token)
			.Where(c => c.Service == null || c.Service?.Config?.Guid == taskDetails.ServiceGuid)
			.ToListAsync();

		// Starts with every stored site id, so the add pass below sees only sites absent from the
		// store.
		var siteIds = importedSites.Select(x=>x.ExternalSourceId).ToHashSet(StringComparer.OrdinalIgnoreCase);

		var jobResult = new JobResult();

		// OrderBy on a bool puts false first, so sites without a parent come before subsites while
		// keeping the listing's order within each group. Only cloud sites with a group source id
		// that match a stored site whose GroupGuid is null are updated.
		var cloudSites = cloudSitesResult.Items.OrderBy(site => site.ParentSiteId != null).Where(request =>
			!string.IsNullOrEmpty(request.GroupExternalSourceId) 
			&& importedSites.Any(response => response.GroupGuid == null 
			                                 && request.SiteId == response.ExternalSourceId));

		foreach (var request in cloudSites)
		{
			jobResult.Total++;
			try
			{
				// SingleOrDefault throws if two stored sites share the id; the catch below logs it
				// and the site counts as failed.
				SharePointSiteResponse? importedSite = importedSites.SingleOrDefault(site =>
					site.ExternalSourceId == request.SiteId);

				if (importedSite != null)
				{
					if (await selridorRestService.UpdateSharePointSiteAsync(importedSite.Guid, request, taskDetails.CancellationSource.Token))
					{
						siteIds.Add(request.SiteId);
						jobResult.Success++;
						
						_featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1));
					}
					else
					{
						Logger.Error("Could not synchronized site {DisplayName}", importedSite.DisplayName);
					}
				}
			}
			catch (FailTaskException)
			{
				throw;
			}
			catch (Exception e)
			{
				Logger.Error(e, "Site update failed:");
			}
		}

		// Parent sites are added before their subsites. The filter reads siteIds lazily during the
		// loop, so a duplicate id later in the listing is skipped once the first copy is added.
		var newSites = cloudSitesResult.Items.OrderBy(site => site.ParentSiteId != null).Where(cloudSite => !siteIds.Contains(cloudSite.SiteId));
		foreach (var cloudSite in newSites)
		{
			jobResult.Total++;
			try
			{
				if (await selridorRestService.AddSharePointSitesAsync(new[] {cloudSite},
					taskDetails.CancellationSource.Token))
				{
					siteIds.Add(cloudSite.SiteId);
					jobResult.Success++;
					
					_featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1));
				}
				else
				{
					Logger.Error("Could not synchronized site {@SiteName}", cloudSite.DisplayName);
				}
			}
			catch (FailTaskException)
			{
				throw;
			}
			catch (Exception e)
			{
				Logger.Error(e, "Site import failed:");
			}
		}

		// A listing with IsFullySuccessful of null or true allows deletion; when it is false the
		// listing may be partial, so a stored site absent from it is kept.
		var deletedSites = importedSites.Where(w => cloudSitesResult.IsFullySuccessful != false && !w.Deleted && !cloudSiteIds.Contains(w.ExternalSourceId)).ToList();
		foreach (SharePointSiteResponse deletedSite in deletedSites)
		{
			jobResult.Total++;
			try
			{
				// A false result is neither logged nor counted as a success.
				if (await selridorRestService.DeleteSelridorSiteAsync(deletedSite.Guid))
				{
					jobResult.Success++;
					
					_featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1));
				}
			}
			catch (FailTaskException)
			{
				throw;
			}
			catch (Exception e)
			{
				Logger.Error(e, "Site delete failed:");
			}
		}

		// Sites matching the listing that are marked deleted or have no service; one with both is
		// restored first and then linked.
		var assignSites = importedSites.Where(w =>
			cloudSiteIds.Contains(w.ExternalSourceId) && (w.Deleted || w.Service == null)).ToList();

		foreach (SharePointSiteResponse importedSite in assignSites)
		{
			jobResult.Total++;
			try
			{
				// A failed restore or link skips this site only; the remaining sites are still
				// processed and counted.
				if (importedSite.Deleted && !await selridorRestService.UndeleteSelridorSiteToServiceAsync(importedSite.Guid))
				{
					Logger.Error("Could not assigned the deleted site: {SelridorSiteId}", importedSite.ExternalSourceId);
					continue;
				}

				if (importedSite.Service == null)
				{
					if (await selridorRestService.AddSelridorSiteToServiceAsync(importedSite.Guid, taskDetails.ServiceGuid))
					{
					}
					else
					{
						Logger.Error("Could not assigned site: {SelridorSiteId} to serviceConfig",
							importedSite.ExternalSourceId);
						continue;
					}
				}

				// Reached only when the restore and link each succeeded or were not needed.
				jobResult.Success++;
				
				_featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1));
			}
			catch (FailTaskException)
			{
				throw;
			}
			catch (Exception e)
			{
				Logger.Error(e, "Could not reassigned site: {SelridorSiteId}", importedSite.ExternalSourceId);
			}
		}

		// A partial listing adds one attempt that never succeeds; for example, four successful
		// site calls out of four give Success 4 of Total 5.
		if (cloudSitesResult.IsFullySuccessful == false)
		{
			jobResult.Total += 1;
		}

		return jobResult;
	}

	/// <summary>
	/// Delegate with the same parameters as the constructor, so callers can build instances through
	/// it.
	/// </summary>
	public delegate ISitesSynchronizationService Factory(ILogger logger,FeatureHelper featureHelper);
}
