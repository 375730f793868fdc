using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;
using Serilog;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// What the backups of messages by their changes share (the user's chats, a channel's messages): the
/// synchronization tokens that the task carries, one container per conversation, the removal of
/// deleted messages and the confirmation of staged ones.
/// </summary>
public abstract partial class BackupFeatureBase
{
    protected const int PARALLEL_TASKS = 25;
    protected const string EXCHANGE_SYNCHRONIZATION_DELTA_TOKEN = "@odata.deltaLink";
    protected static readonly string LOCAL_SYNCHRONIZATION_STATE_KEY = OptionalPropertiesNames.LocalSynchronizationToken;

    /// <summary>
    /// The position the feature last reached in the changes it reads.
    /// </summary>
    protected SynchronizationToken _synchronizationToken;

    protected static string LocalSynchronizationStateKey(string externalSourceId) => LOCAL_SYNCHRONIZATION_STATE_KEY + externalSourceId;

    /// <summary>
    /// The local synchronization tokens that the task carries, by optional-property key; a value that
    /// is not a token is logged and left out.
    /// </summary>
    protected static Dictionary<string, SynchronizationToken> LoadSynchronizationStates(ICloudTask task, FeatureHelper featureHelper,
        ProtectedObjectDetails container)
    {
        var tokens = new Dictionary<string, SynchronizationToken>();
        foreach (var (key, value) in task.OptionalProperties.Where(p => p.Key.StartsWith(LOCAL_SYNCHRONIZATION_STATE_KEY, StringComparison.Ordinal)))
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                featureHelper.Logger.Error("Could not load {@currentTokenName}. Last value is {@currentTokenValue}", key, value);
                continue;
            }

            tokens[key] = new SynchronizationToken(value);
        }

        featureHelper.Logger.Verbose("Synchronization tokens of '{Container}': {@Tokens}", container.Name, tokens);
        return tokens;
    }

    protected static SynchronizationToken GetSynchronizationToken(IReadOnlyDictionary<string, SynchronizationToken> tokens, string key) =>
        tokens.TryGetValue(key, out var token) ? token : new SynchronizationToken();

    /// <summary>
    /// The messages an earlier backup of the task's entity and feature could not protect, by id.
    /// </summary>
    protected async Task<Dictionary<string, EmailMessage>> LoadUnprotectedObjectsAsync(FeatureHelper featureHelper)
    {
        var items = new Dictionary<string, EmailMessage>();
        await foreach (var unprotected in _restService.GetAllUnprotectedObjectsAsync([nameof(EmailMessage)]))
        {
            var message = JsonConvert.DeserializeObject<EmailMessage>(unprotected.Metadata);
            if (message?.Id != null)
            {
                items[message.Id.UniqueId] = message;
            }
        }

        featureHelper.Logger.Information("The JalveBex has found {UnprotectedItemsCount} messages to backup from last backup", items.Count);
        return items;
    }

    /// <summary>
    /// One container per item under the container of the name (one of the containers given): the
    /// server gives back the one of the item's external id, with a new version when its metadata
    /// (stored under "TeamsMetadata") changed.
    /// </summary>
    protected async Task<List<ProtectedObjectDetails>> SynchronizeContainersAsync<T>(IReadOnlyCollection<ProtectedObjectDetails> containers,
        IReadOnlyCollection<BackupItem<T>> items, ICloudTask task, string name, ProtectedObjectType type,
        Func<T, IContainerMetadata> createMetadata)
    {
        var parent = containers.Single(c => c.Name == name);
        var synchronized = new List<ProtectedObjectDetails>();
        foreach (var item in items)
        {
            var metadata = createMetadata(item.ItemSource);
            var container = await _featureHelper.CreateContainer(task, parent, metadata.DisplayName ?? metadata.Id,
                item.LastModificationTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), type, item.ExternalSourceId,
                JsonConvert.SerializeObject(new Dictionary<string, object> { ["TeamsMetadata"] = metadata }));
            if (container == null)
            {
                Logger.Error("{Type} '{ExternalSourceId}', action '{Action}', status failed", type, item.ExternalSourceId, Office365ChangeType.Add);
                continue;
            }

            synchronized.Add(container);
        }

        return synchronized;
    }

    /// <summary>
    /// The protected objects of messages deleted at the source are deleted.
    /// </summary>
    protected async Task<IEnumerable<ResultBackupMessage>> RemoveItems(List<DetailsBackupMessage> messages, FeatureHelper featureHelper,
        CancellationToken token)
    {
        var results = new List<ResultBackupMessage>();
        foreach (var message in messages)
        {
            var removed = true;
            try
            {
                await _restService.DeleteProtectedObjectByExternalIdAsync(message.Id.UniqueId, token);
            }
            catch (Exception exception) when (!exception.ShouldInterruptTask())
            {
                featureHelper.Logger.Warning(exception, "Can't delete object with externalSourceId '{ExternalSourceId}'", message.Id.UniqueId);
                removed = false;
            }

            results.Add(new ResultBackupMessage(message.EmailMessage, message.Action, removed, 0, message.AttachmentsInformation,
                teamsEmail: message.TeamsEmail, teamsChatMessage: message.TeamsChatMessage));
        }

        return results;
    }

    /// <summary>
    /// Confirms the staged versions in one call; a version the server does not find is not backed up.
    /// </summary>
    protected async Task<IEnumerable<ResultBackupMessage>> SendConfirmationSavedFilesAsync(List<StageBackupMessage> staged,
        CancellationToken token, FeatureHelper featureHelper)
    {
        var confirmations = staged.Where(s => !string.IsNullOrEmpty(s.VersionGuid)).Select(s => s.ToConfirmationSaveFileRequest()).ToList();
        var notFound = confirmations.Count == 0 ? [] : await _restService.SendConfirmationSavedFilesToFileSystemAsync(confirmations, token);
        return staged.Select(s =>
        {
            var backedUp = s.BackedUp && !notFound.Contains(s.VersionGuid);
            if (s.BackedUp && !backedUp)
            {
                featureHelper.ErrorHandler.SetError(s.ExternalSourceId,
                    new InvalidOperationException($"Can't confirm object with version guid '{s.VersionGuid}'"));
            }

            return new ResultBackupMessage(s.EmailMessage, s.Action, backedUp, s.Size, s.AttachmentsInformation, s.VersionGuid,
                teamsEmail: s.TeamsEmail, teamsChatMessage: s.TeamsChatMessage, attachmentsNames: s.AttachmentsNames);
        }).ToList();
    }
}
