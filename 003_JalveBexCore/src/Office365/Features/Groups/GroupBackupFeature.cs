/*
 * Registers one Office 365 group with the cloud service. It looks the group up by the task's
 * GroupId through the group provider, turns its display name and id into a JSON metadata string,
 * and sends that with the task's GroupGuid as a group request. A false result from the REST call
 * is only logged at debug level, not raised. Dispose does nothing, so a using block around this
 * class frees nothing.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using Group = Microsoft.Graph.Group;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Groups;

public class GroupBackupFeature : IDisposable, IBackupTask
{
    private readonly IPublicCloudRestService _restService;
    private readonly FeatureHelper _featureHelper;
    private readonly IGroupProvider _groupProvider;
    public GroupBackupFeature(
        IPublicCloudRestService cloudRestService,
        IGroupProvider groupProvider,
        FeatureHelper featureHelper)
    {
        _restService = cloudRestService;
        _featureHelper = featureHelper;
        _groupProvider = groupProvider;
    }

    public async Task ExecuteTaskAsync(IGroupCloudTask cloudTask)
    {
        // Both identifiers are checked before any provider call, so a task missing either one
        // fails without touching Graph.
        if (cloudTask.GroupId is null)
            throw new ArgumentNullException(nameof(cloudTask.GroupId));

        if (cloudTask.GroupGuid is null)
            throw new ArgumentNullException(nameof(cloudTask.GroupGuid));

        var group = await _groupProvider.GetGroupAsync(cloudTask.GroupId);

        // A missing group is reported as ArgumentNullException, so callers see the same exception
        // type as for absent task ids.
        if (group is null)
            throw new ArgumentNullException(nameof(group));

        // Cancellation comes from the task's own CancellationSource, so cancelling the task aborts
        // the REST call.
        var groupTask = await AddGroupAsync(cloudTask.GroupGuid, group, cloudTask.CancellationSource.Token);
        if (groupTask)
        {
            _featureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action '{Action}', status completed",
                ProtectedObjectType.Group, group.Id, Office365ChangeType.Add);
        }
        else
        {
            _featureHelper.Logger.Debug("{FeatureName} '{ExternalSourceId}', action '{Action}', status failed",
                "GROUP BACKUP", group.Id, Office365ChangeType.Add);
        }
    }

    /// <summary>
    /// A null token becomes CancellationToken.None, meaning the request runs uncancellable.
    /// </summary>
    private async Task<bool> AddGroupAsync(string groupGuid, Group group, CancellationToken? token = default)
    {
        return await _restService.TryAddGroupAsync(new Selridor.DTO.Request.Groups.GroupRequest
        {
            Guid = groupGuid,
            Metadata = JsonConvert.SerializeObject(CreateMetadata(group))
        }, token ?? CancellationToken.None);
    }

    public void Dispose() { }

    /// <summary>
    /// Only DisplayName and Id are copied, so no other group property reaches the stored metadata.
    /// </summary>
    private static GroupMetadata CreateMetadata(Group group)
    {
        return new GroupMetadata
        {
            DisplayName = group.DisplayName,
            Id = group.Id
        };
    }
}
