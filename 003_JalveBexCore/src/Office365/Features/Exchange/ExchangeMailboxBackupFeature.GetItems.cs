/*
 * Builds the Akka.Streams stages that turn Exchange mail folder containers into message items for
 * backup. For each container, items recorded as unprotected are emitted first, then the
 * incremental changes since the container's stored sync token, read from the legacy EWS provider
 * or the Graph message provider depending on a feature toggle. Other stages pair a message with
 * its parent container and keep the shared UnprotectedItems and protectedItems dictionaries in
 * step. The helpers patch a container through the cloud REST service and drop the Deleted Items
 * folder subtree from folder lists.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Enums;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using User = Microsoft.Graph.User;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Feature;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
    {
        private void AddDeleteObjectToDictionary(MessageItem current, string metadata)
        {
            // ReceiveSentDateTime holds Unix milliseconds, so 0 becomes 1970-01-01T00:00:00Z. Null
            // metadata or a missing timestamp throws before Subject is touched, so data is
            // non-null by the time Subject is read.
            var data = JsonConvert.DeserializeObject<EmailMetadata>(metadata);
            current.AdditionalData ??= new Dictionary<string, object>();
            current.AdditionalData["ReceiveSentDateTime"] = DateTimeOffset.FromUnixTimeMilliseconds(data?.ReceiveSentDateTime ?? throw new InvalidOperationException("Missing ReceiveSentDateTime"));
            current.Subject = data.Subject;
        }

        /// <summary>
        /// Only the supplied fields go into the patch: a null isRemoved leaves Deleted unset, and a
        /// blank externalSourceId leaves ExternalSourceId unset. Returns false when the service
        /// returns null. The indexer below throws if containerGuid is not already in
        /// targetContainers.
        /// </summary>
        private async Task<bool> UpdateContainerAsync(ICloudTask task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers, string containerGuid,
            bool? isRemoved, string externalSourceId)
        {
            var patchRequest = new ProtectedObjectsPatchRequest();

            if (isRemoved != null)
                patchRequest.Deleted = isRemoved.Value;

            if (!string.IsNullOrWhiteSpace(externalSourceId))
                patchRequest.ExternalSourceId = externalSourceId;

            task.CancellationSource.Token.ThrowIfCancellationRequested();
            var updatedObject = await _cloudRestService.UpdateProtectedObjectAsync(containerGuid, patchRequest, task.CancellationSource.Token);

            if (updatedObject == null) 
                return false;

            // The returned object takes the Path of the entry it replaces, so the dictionary keeps
            // the same Path value for this container.
            updatedObject.Path = targetContainers[containerGuid].Path;
            targetContainers[containerGuid] = updatedObject;
            return true;
        }

        protected override Flow<ProtectedObjectDetails, (ProtectedObjectDetails container, MessageItem driveItem), NotUsed> GetItemsFlow(ICloudTask task, User sourceAccount)
        {
            IEnumerable<(ProtectedObjectDetails Container, MessageItem Item)> GetItems(ProtectedObjectDetails container)
            {
                // The stored token picks where the incremental change query resumes for this
                // folder.
                var synchronizationToken = GetLocalSynchronizationTokenOrEmpty(container.ExternalSourceId);
                // Items already recorded as unprotected for this folder are emitted before any new
                // changes.
                var changes = FilterUnprotectedItemsToBackup(sourceAccount, container).Values.ToAsyncEnumerable();
                //then get changes
                // The EWS changes end with the folder's sync state (HashSyncState), which is no message.
                var itemsToSend =(_featureToggleManager.IsDisable(FeatureToggleId.OffTeamsServerSideSynchronization) ? _ewsProviderLegacy.GetSynchronizedItemsAsync(container.ExternalSourceId, $"{container.Path}/{container.Name}", synchronizationToken?.DeltaToken!, task.CancellationSource.Token).Where(item => item.HashSyncState is null) :
                                                                  _messageProvider.GetIncrementalChangesInTheMessagesInMailFolderAsync(sourceAccount.Id, EwsConverter.ConvertToGraphIdFormat(container.ExternalSourceId),synchronizationToken, task.CancellationSource.Token))
                                                                              .ForeachExtension(() =>
                                                                              {
                                                                                  // The token is saved only from this callback, after
                                                                                  // the change sequence has been walked. It reads the
                                                                                  // same toggle again so the delta token comes from
                                                                                  // the provider that produced the items.
                                                                                  TrySetLocalSynchronizationToken( container.ExternalSourceId, new SynchronizationToken()
                                                                                  {
                                                                                      DeltaToken = _featureToggleManager.IsDisable(FeatureToggleId.OffTeamsServerSideSynchronization) ? _ewsProviderLegacy.SynchronizationToken?.DeltaToken : _messageProvider.SynchronizationToken?.DeltaToken
                                                                                  });
                                                                                  // The container is marked read only after its
                                                                                  // changes have been fully enumerated.
                                                                                  _containersInformation.SetRead(container);
                                                                              },
                                                                                              ex =>
                                                                                              {
                                                                                                  // Errors are logged and recorded against this
                                                                                                  // folder's external ID through ErrorHandler.
                                                                                                  Logger.ErrorWithSource(ex, "has thrown an exception");
                                                                                                  ErrorHandler.SetError(container.ExternalSourceId, ex);
                                                                                              });
                // ToEnumerable blocks the pulling thread while the async items arrive. Each item
                // is paired with its source container.
                return changes.Concat(itemsToSend).ToEnumerable().Select(s => (container, s));
            }

            // GetItems runs its setup when a container arrives, but the items are only pulled when
            // SelectMany enumerates the returned sequence. The buffer holds up to ConcurrencySize
            // * 100 of these sequences and then backpressures the upstream; with ConcurrencySize 4
            // that is 400 containers.
            return Flow.Create<ProtectedObjectDetails>()
                .Select(container =>
                {
                    return GetItems(container);
                })
                .Buffer(Configuration.ConcurrencySize * 100, OverflowStrategy.Backpressure)
                .SelectMany(a =>
                {
                    return a;
                });
        }

        protected override Flow<MessageItem, (ProtectedObjectDetails container, MessageItem driveItem), NotUsed> ConnectCloudItemToContainerFlow(string userId, List<ProtectedObjectDetails> synchronizedContainers)
        {
            return Flow.Create<MessageItem>()
                .Select(current =>
                {
                    // A message matches a container by either its current or its new external ID.
                    // If several containers match, the last one in the list wins.
                    var parent = synchronizedContainers.LastOrDefault(w =>
                        current.ParentFolderId == w.ExternalSourceId || current.ParentFolderId == w.NewExternalSourceId);

                    // No matching container fails the stream with this exception.
                    if (parent == null)
                        throw new InvalidOperationException($"Can't find parent for object Id: '{current.Id}'");

                    return (parent, current);
                });
        }

        /// <summary>
        /// Returns true to keep a folder. A child is dropped only if its parent was seen first, so
        /// callers must pass folders parent-first. Example: Deleted Items D, then A with parent D,
        /// then B with parent A; all three are dropped. If B came before A, B would be kept.
        /// </summary>
        private bool FilterFoldersWithoutDeletedItems(string deletedItemsFolderId, HashSet<string> foldersInDeletedItems,
            FolderChangeAdditionalData folder)
        {
            if (BackupDeletedItemsFolder) return true;

            if (folder.Id == deletedItemsFolderId)
            {
                foldersInDeletedItems.Add(folder.Id);
                return false;
            }

            if (folder.ParentFolderId is not null && foldersInDeletedItems.Contains(folder.ParentFolderId))
            {
                foldersInDeletedItems.Add(folder.Id);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Item2 is the message and Item3 its change type. Every tuple passes through unchanged;
        /// only the two dictionaries and the message's AdditionalData are updated.
        /// </summary>
        protected Flow<(ProtectedObjectDetails Container, MessageItem Item, Office365ChangeType ChangeType, bool IsDeleted, bool MarkAsReadOnly), (ProtectedObjectDetails Container,
            MessageItem Item, Office365ChangeType ChangeType, bool IsDeleted, bool MarkAsReadOnly), NotUsed> UnprotectedItemsFlow(
            ConcurrentDictionary<string, MessageItem> protectedItems)
        {
            return Flow.Create<(ProtectedObjectDetails, MessageItem, Office365ChangeType ChangeType, bool IsDeleted, bool MarkAsReadOnly)>()
                .Select(current =>
                {
                    // process unprotected items
                    Logger.Verbose("Process UnprotectedItemsFlow {Item}", current.Item2.Id);
                    // Read-only and deleted items stop being unprotected. A placeholder goes into
                    // protectedItems only if an unprotected entry was actually removed, and TryAdd
                    // never overwrites an existing entry.
                    if (current.MarkAsReadOnly)
                    {
                        if (UnprotectedItems.TryRemove(current.Item2.Id, out _))
                            protectedItems.TryAdd(current.Item2.Id, new());

                        return current;
                    }

                    if (current.IsDeleted)
                    {
                        if (UnprotectedItems.TryRemove(current.Item2.Id, out _))
                            protectedItems.TryAdd(current.Item2.Id, new MessageItem());

                        return current;
                    }
                    // The message is stamped with the current Unix millisecond time under
                    // UnprotectedAtKey and with its change type under Action.
                    current.Item2.AdditionalData ??= new Dictionary<string, object>();
                    current.Item2.AdditionalData![UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    current.Item2.AdditionalData["Action"] = current.Item3;

                    // An item already unprotected and also listed in _deletedItems is moved back
                    // to protectedItems with an empty placeholder.
                    if (UnprotectedItems.ContainsKey(current.Item2.Id) && _deletedItems.Contains(current.Item2.Id))
                    {
                        UnprotectedItems.Remove(current.Item2.Id, out _);
                        protectedItems.TryAdd(current.Item2.Id, new MessageItem());
                        return current;
                    }
                    // Only a first-time add removes the item from protectedItems. If the ID is
                    // already present, the earlier stored entry stays and protectedItems is left
                    // as it is.
                    if (UnprotectedItems.TryAdd(current.Item2.Id, current.Item2))
                        protectedItems.TryRemove(current.Item2.Id, out _);

                    return current;
                });
        }
    }
}
