/*
 * Reconciles an organization's Selridor users with a list of cloud users for one service
 * configuration, and counts the changes it attempted and the ones that succeeded.
 * ImportCloudUsersAsync loads both sides and links Selridor users that have no external id to
 * cloud users by email. It then runs four passes in order: add missing cloud users, delete
 * Selridor users absent from the cloud, undelete users present again, and assign unassigned users
 * to the service config. Each success pushes a diagnostic counter through FeatureHelper.
 * CheckExternalSourceIdFields stops email linking when duplicate cloud matches carry conflicting
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.TaskDetails;
using Serilog;


namespace JalveBex.Core.Services;

public class UsersSynchronizationService : IUsersSynchronizationService
{
    public delegate IUsersSynchronizationService Factory(ILogger logger, FeatureHelper featureHelper);
    private readonly FeatureHelper _featureHelper;
    private ILogger Logger { get; }
    
    public UsersSynchronizationService(ILogger logger, FeatureHelper featureHelper)
    {
        Logger = logger;
        _featureHelper = featureHelper;
    }


    public async Task<JobResult> ImportCloudUsersAsync(IImportTaskDetails taskDetails, ISelridorRestService selridorRestService, IAsyncEnumerable<SelridorUserRequest> cloudUsersAsyncEnumerable)
    {
        //get service
        var serviceConfigGuid = taskDetails.ServiceGuid;

        //get users from cloud
        var cloudUsers = await cloudUsersAsyncEnumerable.ToListAsync();

        //get users from selridor
        var selridorUsers = await selridorRestService.GetAllUserAsync(taskDetails.OrganizationGuid);
        // Keeps users with no Service at all plus users whose service config guid equals the
        // task's. Users bound to any other config are excluded from linking and from every pass
        // below.
        var selridorUsers2 = selridorUsers
            .Where(c => c.Service != null ? c.Service?.Config?.Guid == serviceConfigGuid : true)
            .ToList();

        // Built from the cloud list and used by the delete, undelete and assign passes. Duplicate
        // ids collapse into one entry. A null id from a cloud user is stored as well, so a
        // Selridor user whose id is still null would then count as present in the cloud.
        var cloudUsersExternalSourceIds = new HashSet<string>(cloudUsers.Select(s =>s.ExternalSourceId));
        
        //===============
        //
        // fill in external ids
        //
        //===============
        var jobResult = new JobResult();
        
        // many users in selridor doesn't have porta external id
        // so here we fill in missing links between selridor and cloudUsers using emails (yes, this case exists)
        foreach (var selridorUser in selridorUsers2.Where(w => w.ExternalSourceId is null))
        {
            //find user in cloud
            var foundUsers = cloudUsers
                .Where(w => string.Equals(w.Email, selridorUser.Email, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Stays null when no cloud user shares the email, which makes the comparison below
            // false and skips linking.
            SelridorUserRequest foundCloudUser = null;

            if (foundUsers.Count == 1)
            {
                foundCloudUser = foundUsers[0];
            }
            else if (foundUsers.Count > 1)
            {
                Logger.WarningWithSource("found more users with the same email: {selridorUserEmail}. Users: {@foundUsers}", nameof(UsersSynchronizationService), nameof(ImportCloudUsersAsync), selridorUser.Email, foundUsers);
                // Throws InvalidOperationException outside any try block, so conflicting ids end
                // the whole import before any pass runs.
                CheckExternalSourceIdFields(foundUsers);
                
                foundCloudUser = foundUsers[0];
            }

            // The lifted comparison is false when either side or either CreateDate is null. A link
            // is made only when the cloud user was created no later than the Selridor user.
            if (foundCloudUser?.CreateDate <= selridorUser.CreateDate)
            {
                //selridorUser from cloud
                selridorUser.ExternalSourceId = foundCloudUser.ExternalSourceId;
                // The in-memory user is updated as well, so the id set built next includes the new
                // link. Without that, the add pass would create a second Selridor user for the
                // same cloud user.
                await selridorRestService.UpdateSelridorUserExternalSourceIdAsync(selridorUser.Guid, selridorUser.Email, selridorUser.ExternalSourceId);
            }
        }
        
        // Holds the ids after linking, so it differs from the cloud set used later. Nulls are left
        // out, so no cloud user is skipped because of an unlinked Selridor user.
        var selridorUsersExternalSourceIds = new HashSet<string>(selridorUsers2
            .Select(s => s.ExternalSourceId)
            .Where(w=> w is not null));

        //======================================================================================
        //
        // Synchronization with the cloud
        // Gets all users in the cloud but not in the service
        // i.e. there is a user in the cloud, but no corresponding corresponding user in the service
        //
        //======================================================================================
        foreach (var cloudUser in cloudUsers)
        {
            // Set on every cloud user, including the ones skipped just below.
            cloudUser.ServiceConfig = serviceConfigGuid;
            if(selridorUsersExternalSourceIds.Contains(cloudUser.ExternalSourceId))
                continue;

            // Total counts attempts. Success counts only calls that return true. A false result or
            // a non-fatal exception is logged, and the loop goes on.
            jobResult.Total++;
            try
            {
                if (await selridorRestService.AddSelridorUserAsync(cloudUser))
                {
                    // Recording the id makes a later cloud user with the same id get skipped, so
                    // it is not added twice in one run.
                    selridorUsersExternalSourceIds.Add(cloudUser.ExternalSourceId);
                    jobResult.Success++;
                    // Every success adds a counter of one to the task's diagnostic data.
                    if(jobResult.Success > 0)
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null), null);
                }
                else
                {
                    Logger.Error("Could not synchronized user: {CloudUserEmail}", cloudUser.Email);
                }
            }
            catch (FailTaskException e)
            {
                // FailTaskException aborts the whole import. Later passes do not run, and no
                // JobResult is returned.
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "User import failed");
            }
        }

        //======================================================================================
        //
        // Synchronization with the cloud
        // Gets all users in the service that are no longer in the cloud
        // i.e. there is no user in the cloud, so the user gets deleted in the service
        //
        //======================================================================================
        foreach (var selridorUser in selridorUsers2
                     .Where(w => !w.Deleted && !cloudUsersExternalSourceIds.Contains(w.ExternalSourceId))
                     .ToList())
        {
            // The snapshot comes from the pre-loaded list. A Selridor user that is not flagged
            // Deleted and whose id, null or not, is not among the cloud ids is deleted. This
            // includes users that never got a link.
            jobResult.Total++;
            try
            {
                if (await selridorRestService.DeleteSelridorUserAsync(selridorUser.Guid))
                {
                    jobResult.Success++;
                    if(jobResult.Success > 0)
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null), null);
                }
            }
            catch (FailTaskException e)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "User delete failed");
            }
        }

        //======================================================================================
        //
        // Synchronization with the cloud
        // Gets all users in the cloud and deleted in the kod
        // i.e. there is a user in the cloud and in the selridor but deleted
        //
        //======================================================================================
        foreach (var selridorUser in selridorUsers2
                     .Where(w=> cloudUsersExternalSourceIds.Contains(w.ExternalSourceId) && w.Deleted)
                     .ToList())
        {
            // Undelete needs the id to be in the cloud set, and delete needs it to be absent. The
            // two passes therefore never select the same user. Deleted flags come from the initial
            // load.
            jobResult.Total++;
            try
            {
                if (await selridorRestService.UndeleteSelridorUserToServiceAsync(selridorUser.Guid))
                {
                    jobResult.Success++;
                    if(jobResult.Success > 0)
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null), null);
                }
                else
                {
                    Logger.Error("Could not reassign the deleted user: {SelridorUserEmail}", selridorUser.Email);
                }
            }
            catch (FailTaskException e)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Could not reassign the deleted user: {SelridorUserEmail}", selridorUser.Email);
            }
        }

        //======================================================================================
        //
        // Gets all users that are in the cloud, but are not assigned to any service.
        // For this users we need assign them with serviceConfig
        //
        //======================================================================================
        foreach (var selridorUser in selridorUsers2
                     .Where(w => cloudUsersExternalSourceIds.Contains(w.ExternalSourceId) && w.Service == null)
                     .ToList())
        {
            // Picks users that passed the filter because their Service was null. A user that is
            // both deleted and unassigned is counted in the undelete pass and again here.
            jobResult.Total++;
            try
            {
                if (await selridorRestService.AddSelridorUserToServiceAsync(selridorUser.Guid, serviceConfigGuid))
                {
                    jobResult.Success++;
                    if(jobResult.Success > 0)
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null), null);
                }
                else
                {
                    Logger.Error("Could not assign user: {SelridorUserEmail} to serviceConfig", selridorUser.Email);
                }
            }
            catch (FailTaskException e)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Could not assign user: {SelridorUserEmail} to serviceConfig", selridorUser.Email);
            }
        }

        // Total is the sum of attempts over the four passes. Success is the number of calls that
        // returned true.
        return jobResult;
    }

    /// <summary>
    /// The reference id is the first non-null ExternalSourceId met, and null ids are ignored. For
    /// example, ids null, "a", "a" pass. Ids "a", null, "b" throw, and the message names the email
    /// of the user holding "b".
    /// </summary>
    internal static void CheckExternalSourceIdFields(List<SelridorUserRequest> foundUsers)
    {
        string externalId = null;
        foreach (var cloudUser in foundUsers)
        {
            if (externalId == null)
            {
                externalId = cloudUser.ExternalSourceId;
            }
            else if (cloudUser.ExternalSourceId != null && cloudUser.ExternalSourceId != externalId)
            {
                throw new InvalidOperationException($"User: {cloudUser.Email} has different {nameof(SelridorUserRequest.ExternalSourceId)} fields");
            }
        }
    }
}
