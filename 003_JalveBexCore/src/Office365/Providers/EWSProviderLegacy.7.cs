/*
 * Streams the changes of one Exchange folder as backup messages in three stages. Held unprotected
 * items come first: valid ones are yielded as they are, and invalid ones are sent by id in batches
 * to ReadDataOrCreateNewTask. Then the shared SynchronizationToken property is set from the
 * caller's token, and SyncFolderItems is called page by page. Each page yields its deletes before
 * its other changes and then advances the token. Ids yielded from the held items go into a set, so
 * the sync pages do not emit them again as creates.
 */
using JalveBex.Core.Data.Repositories;
using JalveBex.Core.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.ManagedSharedMailbox;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Office365.Services.Msal;
using JalveBex.Core.Tasks;
using Serilog;
using Microsoft.Exchange.WebServices.Data;
using System.Runtime.CompilerServices;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Modules;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.OperationHistory.Contracts;
using JetBrains.Annotations;
using JalveBex.Core.Office365.OperationHistory.Models;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;


namespace JalveBex.Core.Office365.Providers
{
    public partial class EWSProviderLegacy : IEWSProviderLegacy
    {
        public async IAsyncEnumerable<DetailsBackupMessage> GetSynchronizeMessagesAsync(string folderId,
            ExchangeService service, SynchronizationToken synchronizationToken, int View,
            IDictionary<string, EmailMessage> unprotectedItems,
            Action onThrottling, [EnumeratorCancellation] CancellationToken cancellationToken, bool isTeams,
            TeamSource teamSource,
            [CanBeNull] ICloudTask cloudTask)
        {
            var unprotectedHash = new HashSet<string>();
            // All held items are kept in this list; valid ones are yielded directly and invalid
            // ones are fetched in the second pass.
            var unprotectedItemsToRemove = unprotectedItems.Values.ToList();
            // Valid held items need no fetch, so their ids are recorded and they are yielded with
            // change type None.
            foreach (var validItem in unprotectedItemsToRemove.Where(w => w.IsValid))
            {
                // A missing id throws instead of being skipped, because this set is what stops the
                // sync pass from yielding the same item again.
                unprotectedHash.Add(validItem.Id?.UniqueId ?? throw new InvalidOperationException("Missing unique id"));
                Logger.DebugWithSource("Process unprotected object with Id: {Id}", nameof(EWSProvider),
                    nameof(GetSynchronizeMessagesAsync), validItem.Id.UniqueId);
                yield return new DetailsBackupMessage(validItem, Office365ChangeType.None);
            }

            // Invalid items are grouped twenty ids at a time, so 45 such items lead to calls with
            // 20, 20 and 5 ids; each batch's results are streamed back as they arrive.
            await foreach (var detailsBackupMessage in unprotectedItemsToRemove.Where(w => !w.IsValid)
                               .Select(s => s.Id ?? throw new InvalidOperationException("Missing Id"))
                               .Buffer(20).ToAsyncEnumerable()
                               .SelectMany(ids => ReadDataOrCreateNewTask(ids, teamSource, cancellationToken))
                               .WithCancellation(cancellationToken))
            {
                unprotectedHash.Add(
                    detailsBackupMessage.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing unique id"));
                Logger.DebugWithSource("Process unprotected object with Id: {Id}", nameof(EWSProvider),
                    nameof(GetSynchronizeMessagesAsync), detailsBackupMessage.EmailMessage.Id.UniqueId);
                yield return detailsBackupMessage;
            }

            // The token property is replaced with the caller's token only after the held items are
            // drained, and each sync call below resumes from it.
            RefreshTokenIfExpired();
            SynchronizationToken = synchronizationToken;

            bool moreChangesAvailable = false;
            var uniqueHashSet = new HashSet<string>();
            // The hang helper runs only around each sync call, so the time the consumer spends
            // between yields is not counted.
            await using var hangHelper =
                new DebugHelper.HangHelper(Logger, nameof(EWSProvider), nameof(GetSynchronizeMessagesAsync),
                    $"_exchangeService.SyncFolderItems({folderId})");
            do
            {
                ChangeCollection<ItemChange> changes;
                try
                {
                    hangHelper.Start();
                    // A null or empty sync state is passed as null, which starts the folder sync
                    // from the beginning; throttling is handled by CatchEwsThrottlingAsync, which
                    // is given the onThrottling callback.
                    changes = await CatchEwsThrottlingAsync(() =>
                            _exchangeService.SyncFolderItems(new FolderId(folderId),
                                new PropertySet(BasePropertySet.FirstClassProperties),
                                null,
                                SynchronizeChangesMaxChanges, SyncFolderItemsScope.NormalItems,
                                string.IsNullOrEmpty(SynchronizationToken?.SyncOperation)
                                    ? null
                                    : SynchronizationToken.SyncOperation), onThrottling,
                        cancellationToken);
                }
                finally
                {
                    hangHelper.Stop();
                }

                // Changes are split into deletes under the true key and all other change types
                // under the false key.
                var syncMessages = changes.ToLookup(m => m.ChangeType == ChangeType.Delete);
                foreach (var itemChange in syncMessages[true].ToList())
                {
                    // The duplicate check covers every page of this call, but only deletes: a
                    // repeated delete id is logged and skipped.
                    if (!uniqueHashSet.Add(itemChange.ItemId.UniqueId))
                    {
                        Logger.WarningWithSource("EWS returned object more than once: {id}",
                            nameof(EWSProvider),
                            nameof(GetSynchronizeMessagesAsync), itemChange.ItemId.UniqueId);
                        continue;
                    }

                    // Progress moves by one for each delete, and only when the run is not for
                    // Teams.
                    if (!isTeams)
                        _featureHelper.SetProgress(cloudTask, progressValue: 1);

                    Logger.DebugWithSource("Process delete object with Id: {Id}", nameof(EWSProvider),
                        nameof(GetSynchronizeMessagesAsync), itemChange.ItemId.UniqueId);
                    yield return new DetailsBackupMessage(new EmailMessage { Id = itemChange.ItemId },
                        Office365ChangeType.Delete);
                }

                // Every non-delete change, whatever its type, becomes a Create entry, except ids
                // already yielded from the held items.
                var messages = syncMessages[false]
                    .Where(w => !unprotectedHash.Contains(w.ItemId.UniqueId))
                    .Select(s => new DetailsBackupMessage(new EmailMessage { Id = s.ItemId },
                        Office365ChangeType.Create));
                await foreach (var detailsBackupMessage1 in messages.ToAsyncEnumerable()
                                   .WithCancellation(cancellationToken))
                {
                    yield return detailsBackupMessage1;
                }

                // An empty page leaves the token unchanged.
                if (changes.Any())
                    SynchronizationToken = new SynchronizationToken(changes.SyncState);

                // The flag becomes true once the server reports no more changes, which ends the
                // loop; otherwise the next page resumes from the updated token.
                if (!changes.MoreChangesAvailable)
                    moreChangesAvailable = true;
            } while (!moreChangesAvailable);
        }
    }
}
