/*
 * Reconciles the groups stored in the Selridor service with the Office 365 groups read from the
 * tenant, using one snapshot of each side. It runs three passes: add cloud groups that have no
 * stored record, delete stored groups that no longer exist in the tenant, and restore or link
 * stored groups that match a cloud group but are deleted or have no service. Each attempt adds one
 * to the returned JobResult's Total, and each success adds one to Success and pushes a diagnostic
 * counter of one. A FailTaskException ends the whole run, while other errors are logged and the
 * next item follows.
 */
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
// ReSharper disable SuspiciousTypeConversion.Global
// ReSharper disable NotAccessedField.Local
// ReSharper disable UnusedMember.Local
// ReSharper disable UnusedParameter.Local
// ReSharper disable ClassNeverInstantiated.Local
namespace JalveBex.Core.Services;

public class GroupsSynchronizationService : IGroupsSynchronizationService
{
    private ILogger Logger { get; }
    private readonly FeatureHelper _featureHelper;

    public GroupsSynchronizationService(ILogger logger,FeatureHelper featureHelper)
    {
        Logger = logger;
        _featureHelper = featureHelper;
    }

    /// <summary>
    /// Delegate with the same parameters as the constructor, so callers can build instances through
    /// it.
    /// </summary>
    public delegate IGroupsSynchronizationService Factory(ILogger logger,FeatureHelper featureHelper);

    /// <summary>
    /// Waits five seconds, then only logs the request's display name and each member; a null member
    /// list is read as empty.
    /// </summary>
    private async Task ImportCloudActiveDirectoryGroupMembersAsync(IOffice365TaskDetails taskDetails,
        ISelridorRestService restService, Office365GroupRequest request)
    {
        await Task.Delay(5000);

        Logger.Information("Import group members for {RequestDisplayName}", request.DisplayName);
        foreach (var member in request.Members ?? new List<string>())
        {
            Logger.Information("Member#{Member}", member);
        }
    }

    public async Task<JobResult> ImportCloudGroupsAsync(IOffice365TaskDetails taskDetails,
        ISelridorRestService selridorRestService, IAsyncEnumerable<Office365GroupRequest> microsoft356GroupRequests, bool onlyTeamsGroup)
    {
        // Only groups whose TeamsGroup flag equals onlyTeamsGroup are added or restored, while the
        // delete pass compares stored groups against every group read from the tenant.
        List<Office365GroupRequest> allCloudGroups = await microsoft356GroupRequests.ToListAsync();
        List<Office365GroupRequest> cloudGroups = allCloudGroups.Where(g => g.TeamsGroup == onlyTeamsGroup).ToList();
        // Ids of every tenant group, compared case-insensitively so "ABC" and "abc" match; only
        // the delete pass uses this unfiltered set.
        var allCloudGroupIds = new HashSet<string>(
            allCloudGroups.Select(s => s.GroupGuid),
            StringComparer.OrdinalIgnoreCase);

        // Ids of the filtered groups; the restore pass uses this set, so it re-links only groups
        // of the requested kind.
        var cloudGroupIds = new HashSet<string>(
            cloudGroups.Select(s => s.GroupGuid),
            StringComparer.OrdinalIgnoreCase);

        // Keeps stored groups with no service or with this task's service, so groups of another
        // service are never deleted or relinked here.
        List<Microsoft365GroupResponse> localGroups =
            await selridorRestService.GetMicrosoft365GroupsAsync(taskDetails.CancellationSource.Token)
                .Where(c => c.Service == null || c.Service?.Config?.Guid == taskDetails.ServiceGuid).ToListAsync();

        // A group added below is also put in this set, so a cloud group listed twice with the same
        // id is added only once.
        var groupIds = new HashSet<string>(localGroups.Select(u=>u.GroupId),StringComparer.OrdinalIgnoreCase);
        var jobResult = new JobResult();

        // Each add is one attempt; for example, three new cloud groups with one failure give Total
        // 3 and Success 2.
        foreach (Office365GroupRequest cloudGroup in cloudGroups.Where(cloudGroup => !groupIds.Contains(cloudGroup.GroupGuid)))
        {
            jobResult.Total++;
            try
            {
                // Groups are sent one per call, so a failing call affects only that group.
                if (await selridorRestService.AddGroupsAsync(new[] { cloudGroup }, onlyTeamsGroup, taskDetails.CancellationSource.Token))
                {
                    groupIds.Add(cloudGroup.GroupGuid);
                    jobResult.Success++;

                    _featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1));
                }
                else
                {
                    Logger.Error("Could not synchronized group: {GroupGuid}", cloudGroup.GroupGuid);
                }
            }
            catch (FailTaskException)
            {
                // A FailTaskException passes through so the whole task stops; any other error is
                // logged, the loop moves on, and the attempt counts in Total only.
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Group import failed {GroupId}", cloudGroup.GroupGuid);
            }
        }


        // Compares against all tenant groups regardless of the Teams filter, so a Teams group
        // still in the tenant is kept during a non-Teams run.
        List<Microsoft365GroupResponse> deletedCloudGroups = localGroups
            .Where(w => !w.Deleted && !allCloudGroupIds.Contains(w.GroupId)).ToList();

        foreach (Microsoft365GroupResponse deletedCloudGroup in deletedCloudGroups)
        {
            jobResult.Total++;
            try
            {
                // A false result is neither logged nor counted as a success.
                if (await selridorRestService.DeleteMicrosoft365GroupAsync(deletedCloudGroup.Guid))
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
                Logger.Error(e, "Group delete failed:");
            }
        }

        // A stored group can be both deleted and without a service; it is then first restored and
        // then linked to this task's service.
        List<Microsoft365GroupResponse> assignSelridorGroups = localGroups.Where(w =>
            cloudGroupIds.Contains(w.GroupId) && (w.Deleted || w.Service == null)).ToList();

        foreach (Microsoft365GroupResponse selridorGroup in assignSelridorGroups)
        {
            jobResult.Total++;
            try
            {
                if (selridorGroup.Deleted && !await selridorRestService.UndeleteSelridorGroupToServiceAsync(selridorGroup.Guid))
                {
                    Logger.Error("Could not assigned the deleted group: {SelridorGroupId}", selridorGroup.GroupId);
                    break;
                }

                // A restored group that already has a service counts as done after the restore
                // alone.
                if (selridorGroup.Service == null)
                {
                    if (await selridorRestService.AddSelridorGroupToServiceAsync(selridorGroup.Guid, taskDetails.ServiceGuid))
                    {
                    }
                    else
                    {
                        Logger.Error("Could not assigned group: {SelridorGroupId} to serviceConfig", selridorGroup.GroupId);
                        break;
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
                Logger.Error(e, "Could not reassigned group: {SelridorGroupId}", selridorGroup.GroupId);
            }
        }

        // The gap between Total and Success is the number of counted attempts that failed.
        return jobResult;
    }

}
