using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// What the parts of a team backup share: the team's objects kept as containers (members, channels,
/// tabs), each with its metadata, and the synchronization tokens that the task carries.
/// </summary>
public abstract partial class BackupFeatureBase
{
    /// <summary>
    /// One container of the type per item under the parent, with the item's metadata: the server gives
    /// back the live one of the item's external id, with a new version when its metadata changed. A live
    /// container of the type whose item is gone is deleted.
    /// </summary>
    protected async Task<List<(T Item, ProtectedObjectDetails Container)>> BackupContainersAsync<T>(ICloudTask task,
        ProtectedObjectDetails parent, IReadOnlyCollection<T> items, ProtectedObjectType type, Func<T, string> externalSourceId,
        Func<T, string> name, Func<T, object> metadata)
    {
        var token = task.CancellationSource.Token;
        var ids = items.Select(externalSourceId).ToHashSet();
        var gone = await _restService.GetProtectedObjectsChildrenAsync(parent.Guid, false, FilterObjects.Containers, token)
            .Where(c => !c.Deleted && c.Type == type && !ids.Contains(c.NewExternalSourceId ?? c.ExternalSourceId))
            .ToListAsync(token);
        foreach (var container in gone)
        {
            var removed = await _featureHelper.RemoveContainerAsync(task, container);
            Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status {Status}", type, container.ExternalSourceId,
                Office365ChangeType.Delete, removed ? "completed" : "failed");
        }

        _featureHelper.SetProgress(task, totalDirectories: items.Count);
        var containers = new List<(T, ProtectedObjectDetails)>();
        foreach (var item in items)
        {
            var id = externalSourceId(item);
            var container = await _featureHelper.CreateContainer(task, parent, name(item) ?? id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                type, id, JsonConvert.SerializeObject(metadata(item)));
            if (container == null)
            {
                Logger.Error("{Type} '{ExternalSourceId}', action '{Action}', status failed", type, id, Office365ChangeType.Add);
                _featureHelper.ErrorHandler.SetError(id, new InvalidOperationException($"Could not keep {type} '{id}'"));
                continue;
            }

            container.ExternalSourceId ??= id;
            _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulDirectories: 1));
            Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", type, id, Office365ChangeType.Add);
            containers.Add((item, container));
        }

        return containers;
    }

    /// <summary>
    /// The metadata of a member's container, a team's or a private channel's.
    /// </summary>
    protected static TeamConversationMemberMetadata CreateMemberMetadata(Microsoft.Graph.AadUserConversationMember member) => new()
    {
        Id = member.Id,
        DisplayName = member.DisplayName,
        Roles = member.Roles?.ToList() ?? [],
        UserId = member.UserId,
        Email = member.Email
    };

    /// <summary>
    /// The local synchronization tokens of the containers that the task carries, by optional-property key
    /// (the key of a container's own changes, and of the objects below it, start with its external id).
    /// </summary>
    protected static Dictionary<string, SynchronizationToken> LoadSynchronizationTokens(ICloudTask task, FeatureHelper featureHelper,
        IEnumerable<ProtectedObjectDetails> containers)
    {
        var tokens = new Dictionary<string, SynchronizationToken>();
        foreach (var container in containers)
        {
            var key = LocalSynchronizationStateKey(container.NewExternalSourceId ?? container.ExternalSourceId);
            foreach (var (name, token) in LoadSynchronizationStates(task, featureHelper, container).Where(t => t.Key.StartsWith(key, StringComparison.Ordinal)))
            {
                tokens[name] = token;
            }
        }

        return tokens;
    }
}
