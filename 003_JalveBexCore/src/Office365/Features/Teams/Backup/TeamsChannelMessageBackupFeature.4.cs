/*
 * Streams the outcome of backing up one batch of Teams channel messages as an async sequence of
 * results. Inputs that already carry an exception are yielded as failures first. Delete and Ignore
 * actions are then handled and yielded. The remaining items are fetched and filtered to those
 * without errors, have their metadata files sent, are saved in parallel and confirmed. Each
 * confirmed result updates progress and error state before it is yielded.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Data.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Utilities;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using JalveBex.Core.Utilities;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
{
    public async IAsyncEnumerable<ResultBackupMessage> BackupTask(IEnumerable<DetailsBackupMessage> teamsMessages, ICloudTask cloudTask, ProtectedObjectDetails container, FeatureHelper featureHelper, IEWSProviderLegacy ewsProviderLegacy, string channelGuid, [EnumeratorCancellation] CancellationToken cancellationToken, bool teamsProtectedApiSupported)
    {
        // The input is read into a list once because it is filtered several times below.
        var teamsMessagesList = teamsMessages.ToList();

        // Each input with an exception becomes a not-backed-up result of size zero that keeps its
        // original message, action and exception.
        var failedMessageList = teamsMessagesList
            .Where(w => w.Exception != null)
            .Select(m => new ResultBackupMessage(m.EmailMessage, m.Action, false, 0, null, null, m.Exception, default, default, default, Enumerable.Empty<string>().ToList()));

        foreach (var message in failedMessageList)
        {
            yield return message;
        }

        // A lookup returns an empty sequence for a missing key, so a batch with no Delete or
        // Ignore items still passes empty lists to the calls below.
        var processItems = teamsMessagesList.Where(w => ShouldProcess(w.Exception)).ToLookup(m => m.Action);

        var removedItems = await RemoveItems(processItems[Office365ChangeType.Delete].ToList(), featureHelper, cancellationToken);

        foreach (var message in removedItems)
        {
            yield return message;
        }

        var skippedItems = await SkipItems(processItems[Office365ChangeType.Ignore].ToList(), cancellationToken);

        foreach (var message in skippedItems)
        {
            featureHelper.Logger.Information("{FileType} '{EmailId}', action '{Action}', status 'skipped'", ProtectedObjectType.Messages, message.EmailMessage.Id?.UniqueId, message.Action);
            yield return message;
        }

        var backupMessages = await DetailsBackupMessageList(featureHelper, ewsProviderLegacy, teamsProtectedApiSupported, processItems, cancellationToken);

        // The async projection returns each item unchanged; only results without an exception go
        // on. This wait uses the task's cancellation source token, not the cancellationToken
        // parameter.
        var itemsBackup = await backupMessages
            .ToAsyncEnumerable()
#pragma warning disable CS1998 // Асинхронный метод не содержит операторов await и будет выполняться синхронно
            .SelectAwait(async o => o)
#pragma warning restore CS1998 // Асинхронный метод не содержит операторов await и будет выполняться синхронно
            .Where(w => w.Exception == null)
            .ToListAsync(cloudTask.CancellationSource.Token);

        var processItemsList = await SendMetadataFiles(itemsBackup, container, featureHelper, cloudTask.CancellationSource.Token);
        

        // Each item is wrapped in a factory, so the runner decides when each save starts.
        var backedUpMessages = await _saveFilesToFileSystemParallelRunner.RunParallelAsync(processItemsList, m => async () =>
        {
            return await SaveEmailMessageToAzureStorage(m, cloudTask.CancellationSource.Token, featureHelper);
        });

        var backedUpMessageResults = await SendConfirmationSavedFilesAsync(backedUpMessages, cloudTask.CancellationSource.Token, featureHelper);

        // Устанавливаем общее значение по проделанной работе
        _featureHelper.SetProgress(cloudTask, null, backedUpMessageResults.Count, null);

        // Отправляем результат бекапирования
        foreach (var message in backedUpMessageResults)
        {
            if (message.BackedUp)
            {
                featureHelper.Logger.Debug("{FileType} '{EmailId}', action '{Action}', status 'completed'", ProtectedObjectType.Messages, message.EmailMessage.Id?.UniqueId ?? string.Empty, message.Action);
                // A saved message adds its size and a count of one in the first counter slot.
                _featureHelper.SetProgress(cloudTask, message.Size, null, null, new Counter(1, null, null, null, null));

                // The error handler is keyed by unique id, so messages without an id have nothing
                // to clear.
                if (message.EmailMessage.Id?.UniqueId is not null)
                    featureHelper.ErrorHandler.ClearError(message.EmailMessage.Id.UniqueId);
            }
            else
            {
                // A failed message adds one in the third counter slot instead, with no size.
                _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(null, null, 1, null, null));
                featureHelper.Logger.Error("{FileType} '{EmailId}', action '{Action}', status 'failed'", ProtectedObjectType.Messages, message.EmailMessage.Id?.UniqueId, message.Action);
            }

            // Возвращаем результат выполнения
            yield return message;
        }
    }
}
