/*
 * Base for Teams features. It holds the Graph provider, REST service and feature helper given at
 * construction, and provides a factory delegate shape and helpers to patch protected object
 * containers.
 */
#region

using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;

#endregion

namespace JalveBex.Core.Office365.Features.Teams;

public abstract class TeamsFeature : IAsyncDisposable
{
    protected static string RootPath => "/office365/teams";
    protected IMSGraphProvider GraphProvider { get; }
    protected IPublicCloudRestService CloudService { get; }
    protected FeatureHelper FeatureHelper { get; }

    protected TeamsFeature(
        IMSGraphProvider graphProvider,
        IPublicCloudRestService restService,
        FeatureHelper featureHelper)
    {
        GraphProvider = graphProvider;
        FeatureHelper = featureHelper;
        CloudService = restService;
    }

    /// <summary>
    /// Signature for factories that build a Teams restore feature from a task id and the shared
    /// services.
    /// </summary>
    public delegate T RestoreFactory<out T>(
        string taskId,
        IMSGraphProvider provider,
        IPublicCloudRestService restService,
        FeatureHelper featureHelper)
        where T : class;

    public ValueTask DisposeAsync()
    {
        return default;
    }

    /// <summary>
    /// Changes a container's external source id only when it differs. For example, if source holds
    /// "a" and "a" is passed, source is returned with no call; if "b" is passed, a patch with only
    /// NewExternalSourceId is sent and the server's result is returned.
    /// </summary>
    protected async Task<ProtectedObjectDetails> UpdateContainerAsync(ITeamsCloudTask cloudTask,
        ProtectedObjectDetails source, string newExternalSourceId)
    {
        if (source.ExternalSourceId == newExternalSourceId)
        {
            return source;
        }
        var updated = await UpdateContainerAsync(cloudTask, source.Guid, new ProtectedObjectsPatchRequest
        {
            NewExternalSourceId = newExternalSourceId,
        });
        return updated;
    }

    protected Task<ProtectedObjectDetails> UpdateContainerAsync(ITeamsCloudTask task,
        string guid,
        ProtectedObjectsPatchRequest body)
    {
        // A cancelled task throws here before any REST request is sent.
        task.CancellationSource.Token.ThrowIfCancellationRequested();
        return CloudService.UpdateProtectedObjectAsync(guid, body, task.CancellationSource.Token);
    }
}
