/*
 * Backs up incremental contact changes for one mailbox folder through an Akka.NET stream. Items
 * left unprotected by earlier runs are replayed ahead of the provider's new changes, and each one
 * is backed up or deleted in the repository. Each result moves the item between the shared
 * unprotected and protected dictionaries, and the sinks log it. Items still unprotected are
 * retried in further passes and then logged as failed. The synchronization token is stored only
 * after every pass has finished.
 */
using Akka;
using Akka.Actor;
using Akka.Event;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SysTask = System.Threading.Tasks.Task;
using GraphContact = Microsoft.Graph.Contact;
using GraphContactFolder = Microsoft.Graph.ContactFolder;

namespace JalveBex.Core.Office365.Features
{
  public partial class ExchangeContactsBackupFeature : BackupFeatureBase<GraphContactFolder, GraphContact>
  {
    /// <summary>
    /// Runs one pass over all items, then up to Configuration.Retries passes over what is still in
    /// unprotectedItems. Both dictionaries are changed in place, so the caller sees the final split
    /// between protected and unprotected contact ids.
    /// </summary>
    internal override async SysTask BackupIncrementalChangesAsync(OfficeTaskDetails task, ProtectedObjectDetails container, SynchronizationToken synchronizationToken, User sourceAccount, ConcurrentDictionary<string, GraphContact> unprotectedItems, ConcurrentDictionary<string, GraphContact> protectedItems)
    {
      // The actor system and materializer are disposed when the method returns, so every stream
      // must be awaited inside this block.
      using (var system = ActorSystem.Create("system", ActorConfiguration))
      using (var materializer = system.Materializer())
      {
        // Earlier unprotected items are emitted first, then the provider's changes, which are read
        // lazily as the stream pulls them.
        var source = Source.From(unprotectedItems.Values)
          .Concat(
            Source.From(
              _contactProvider.GetIncrementalChangesAsync(sourceAccount.Id, container.ExternalSourceId, synchronizationToken: synchronizationToken, cancellationToken: task.CancellationSource.Token).ToEnumerable()
            )
          );

        // These stages are built once and reused by the first pass and every retry pass. The
        // counting stage is left out of the retries so that an item is counted only once.
        var preBackupFlow = PreBackupFlow();
        var backupFlow = BackupContactFlow(task, container, sourceAccount);
        var unprotectedItemsFlow = UnprotectedItemsFlow(unprotectedItems, protectedItems);
        var postBackupFlow = PostBackupFlow(task);
        var backupSink = BackupSink(task.UserSettings.User.Email);
        var reBackupSink = ReBackupSink(task);

        // Only the first pass spreads the backup stage over Configuration.ConcurrencySize parallel
        // copies; retry passes run it singly.
        await source.Via(preBackupFlow)
          .Via(backupFlow.Balancer(Configuration.ConcurrencySize))
          .Via(unprotectedItemsFlow)
          .Via(postBackupFlow)
          .RunWith(backupSink, materializer);

        byte retryNr = 0;
        // The pre-increment makes the passes numbered 1 to Retries; with Retries = 3 at most three
        // passes run, and the loop stops early once the dictionary is empty.
        while (++retryNr <= Configuration.Retries && unprotectedItems.Any())
        {
          // Each pass reads the dictionary's values as the source is built, while
          // UnprotectedItemsFlow removes entries that succeed during the pass.
          await Source.From(unprotectedItems.Values)
            .Via(backupFlow)
            .Via(unprotectedItemsFlow)
            .Via(postBackupFlow)
            .RunWith(reBackupSink, materializer);
        }

        // Anything left here failed in every pass and gets a "Failed" audit entry plus one
        // diagnostic update each.
        foreach (var item in unprotectedItems)
        {
          // The "Action" entry is written by UnprotectedItemsFlow when an item fails; without it
          // the action falls back to None.
          var action = item.Value.AdditionalData.ContainsKey("Action") ? (Office365ChangeType)item.Value.AdditionalData["Action"] : Office365ChangeType.None;

          AddToAuditLog(item.Value, task.UserSettings.User.Email, "Failed", action);
          await Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, new Counter(null, null, 1), taskState: TaskStateType.RUNNING), task.CancellationSource.Token);
        }

        // Called last, so the token advances only after the provider's changes have been consumed
        // and retried.
        TrySetLocalSynchronizationToken(container.ExternalSourceId, _contactProvider.SynchronizationToken);
      }
    }

    #region Flow handlers

    /// <summary>
    /// Counts each item entering the first pass, both replayed and new ones.
    /// </summary>
    private Flow<GraphContact, GraphContact, NotUsed> PreBackupFlow() => Flow.Create<GraphContact>()
      .Select(current =>
      {
        _totalItemsCount.IncrementAndGet();
        return current;
      });

    /// <summary>
    /// Updates the skip and success counters. For each success it also clears the recorded error
    /// and publishes a running diagnostic. The publish task is not awaited, so the stage does not
    /// wait for it.
    /// </summary>
    private Flow<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped), (GraphContact, Office365ChangeType, bool, bool), NotUsed> PostBackupFlow(OfficeTaskDetails task) => Flow.Create<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped)>()
      .Select(current =>
      {
        if (current.isSkipped)
        {
          _totalSkippedItemsCount.IncrementAndGet();
        }

        if (current.isBackedUp)
        {
          _successItemsCount.IncrementAndGet();          
          ErrorHandler.ClearError(current.contact.Id);
          Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, new Counter(1), new DeltaCounter(1), taskState: TaskStateType.RUNNING), task.CancellationSource.Token);
        }

        return current;
      });

    /// <summary>
    /// Keeps the dictionaries in step with each result and drops the exception field, so the output
    /// is the 4-tuple that the sinks take.
    /// </summary>
    private Flow<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped, Exception failedException), (GraphContact, Office365ChangeType, bool, bool), NotUsed> UnprotectedItemsFlow(ConcurrentDictionary<string, GraphContact> unprotectedItems, ConcurrentDictionary<string, GraphContact> protectedItems) => Flow.Create<(GraphContact, Office365ChangeType, bool isBackedUp, bool isSkipped, Exception failedException)>()
      .Select(current =>
      {
        GraphContact _;
        if (current.isBackedUp || current.isSkipped)
        {
          // Only an id actually removed from the unprotected set is added to the protected set.
          // Its value there is null because only the key is used.
          if (unprotectedItems.TryRemove(current.Item1.Id, out _))
          {
            protectedItems.TryAdd(current.Item1.Id, null);
          }
        }
        else
        {
          // Created on demand so that the failure timestamp and action can be stored on the
          // contact itself.
          if (current.Item1.AdditionalData == null)
          {
            current.Item1.AdditionalData = new Dictionary<string, object>();
          }

          // The timestamp is in Unix milliseconds and is rewritten on each failed pass, including
          // for an instance that is already stored in the dictionary.
          current.Item1.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
          current.Item1.AdditionalData["Action"] = current.Item2;

          // If the id is already present, the stored object is kept and the protected set is left
          // unchanged.
          if (unprotectedItems.TryAdd(current.Item1.Id, current.Item1))
          {
            protectedItems.TryRemove(current.Item1.Id, out _);
          }
        }
 
        return (current.Item1, current.Item2, current.isBackedUp, current.isSkipped);
      });

    private void AddToAuditLog(GraphContact contact, string userAccountEmail, string status, Office365ChangeType action, bool skipped = false)
    {
      // Delete always logs as "Delete". Otherwise a skipped item logs as "Skipped", and any other
      // item logs as "Backup " plus the status, e.g. "Backup Completed".
      var operation = action == Office365ChangeType.Delete ? action.ToString() : skipped ? "Skipped" : $"Backup {status}";
      // The name is DisplayName if set, else NickName, else GivenName and Surname joined by a
      // space.
      var fileName = string.IsNullOrEmpty(contact.DisplayName) ? !string.IsNullOrEmpty(contact.NickName) ? contact.NickName : $"{contact.GivenName} {contact.Surname}" : contact.DisplayName;

      Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", operation, userAccountEmail, "Contact", !string.IsNullOrEmpty(fileName) ? fileName : "<not available>");
    }

    /// <summary>
    /// The sink for the first pass. A result that is neither backed up nor skipped is only logged
    /// as "in queue", because it stays unprotected for the retry passes.
    /// </summary>
    internal Sink<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped), SysTask> BackupSink(string userAccountEmail) => Sink.ForEach<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped)>(current =>
    {
      switch (current.isBackedUp)
      {
        case true:
          Logger.Information("{@itemType} '{@versionGuid}', action '{@action}', status 'completed'", ItemType.Value, current.contact.Id, current.action);
          AddToAuditLog(current.contact, userAccountEmail, "Completed", current.action, false);
          break;
        case false when current.isSkipped:
          Logger.Warning("{@itemType} '{@versionGuid}', action '{@action}', status 'skipped'", ItemType.Value, current.contact.Id, current.action);
          AddToAuditLog(current.contact, userAccountEmail, null, current.action, current.isSkipped);
          break;
        default:
          Logger.Warning("{@itemType} '{@versionGuid}', action '{@action}', status 'in queue'", ItemType.Value, current.contact.Id, current.action);
          break;
      }
    });

    #endregion

    #region Backup actions

    #region Action decorator

    /// <summary>
    /// Each contact gets Delete if IsItemRemoved says so, otherwise Update. It also gets the Guid
    /// of the last stored item with that external id, or null when there is none.
    /// </summary>
    internal Flow<GraphContact, (GraphContact Contact, Office365ChangeType ChangeType, string ObjectGuid), NotUsed> DecorateWithAction(OfficeTaskDetails task) => Flow.Create<GraphContact>()
      .SelectAsync(1, async current =>
      {
        try
        {
          var changeType = IsItemRemoved(current) ? Office365ChangeType.Delete : Office365ChangeType.Update;
          var objectGuid = (await GetAllItemsByExternalSourceIdAsync(current.Id, task.CancellationSource.Token).ToListAsync())?.LastOrDefault()?.Guid;

          return (current, changeType, objectGuid);
        }
        catch (SelridorTaskCanceledException)
        {
          // Cancellation is rethrown so that it fails the stream instead of being turned into a
          // per-item result.
          throw;
        }
        catch (Exception exception)
        {
          Logger.ErrorWithSource(exception, "has thrown an exception");
          ErrorHandler.SetError(current.Id, exception);

          // Other errors are recorded for the contact, and it continues with action Unknown and no
          // Guid.
          return (current, Office365ChangeType.Unknown, default);
        }
      });

    /// <summary>
    /// Routes each tuple by its action. Delete goes to the repository delete branch, and every
    /// other action, Unknown included, goes to the backup branch. The two result streams are then
    /// merged, so the output order can differ from the input order.
    /// </summary>
    internal Flow<(GraphContact, Office365ChangeType, string), (GraphContact, Office365ChangeType, bool, bool, Exception), NotUsed> DeleteContact(OfficeTaskDetails task, ProtectedObjectDetails container) => Flow.FromGraph(GraphDsl.Create<FlowShape<(GraphContact, Office365ChangeType, string), (GraphContact, Office365ChangeType, bool, bool, Exception)>>(graphBuilder =>
    {
      // Both branches receive every tuple, and their opposite Where filters make sure each tuple
      // is handled by exactly one of them.
      var broadcast = graphBuilder.Add(new Broadcast<(GraphContact contact, Office365ChangeType Action, string objectGuid)>(2));

      var deleteContactFlow = Flow.Create<(GraphContact contact, Office365ChangeType action, string objectGuid)>()
        .Where(current => current.action == Office365ChangeType.Delete)
        .SelectAsync(task.UserSettings.MaximumNumberOfVersions, async params_ =>
        {
          // Asks the repository to delete the stored item identified by the Guid found in
          // DecorateWithAction.
          var saved = await Mediator.Send(new DeleteItemsFromRepositoryRequest { ItemsToCommit = new List<ItemToCommit> { new ItemToCommit { Guid = params_.objectGuid } } }, task.CancellationSource.Token);
          if (!saved.Status)
          {
            Logger.Error(saved.ErrorException, "Delete Request is failed with message {errorMessage}", saved.ErrorMessage);
            // A failed delete becomes an exception. The recovery below turns elements into failed
            // tuples carrying it, unless it is a SelridorTaskCanceledException.
            throw saved.ErrorException;
          }

          return (params_.contact, params_.action, true, false, (Exception)null);
        })
        .RecoverWithRetries(Configuration.Retries, new Predicate<Exception>[] { exception => !(exception is SelridorTaskCanceledException) },
          (exception, flow) => flow.Select(current => (current.contact, current.action, false, false, (Exception)exception)));

      // MaximumNumberOfVersions from the user settings sets how many backups run at once in this
      // branch.
      var backupContactFlow = Flow.Create<(GraphContact contact, Office365ChangeType action, string objectGuid)>()
        .Where(current => current.action != Office365ChangeType.Delete)
        .SelectAsync(task.UserSettings.MaximumNumberOfVersions, async params_ =>
        {
          // An item is skipped only when deleted items are not backed up and ShouldBackupItemAsync
          // returns false. With BackupDeletedItems on, nothing is skipped here.
          var shouldSkip = !task.UserSettings.BackupDeletedItems && !await ShouldBackupItemAsync(container.ExternalSourceId, params_.contact.Id, task.CancellationSource.Token);
          switch (shouldSkip)
          {
            case true:
              Logger.Warning("{@item} {@state}", params_.contact.Id, "should skip");
              return (params_.contact, params_.action, false, true, (Exception)null);
            default:
              try
              {
                await BackupContactAsync(task, params_.contact, container, task.CancellationSource.Token);

                return (params_.contact, params_.action, true, false, (Exception)null);
              }
              catch (InvalidOperationException exception)
              {
                // An InvalidOperationException marks the contact as backed up rather than failed,
                // so it leaves the unprotected set and is not retried.
                Logger.Warning(exception, "Backup of a contact '{@id}', action '{@action}' is skipped because of '{@exception}'", params_.contact.Id, params_.action, exception.Message);

                return (params_.contact, params_.action, true, false, (Exception)null);
              }
              catch (AggregateException exception) when (exception.InnerExceptions != null && exception.InnerExceptions.Any(x => x is InvalidOperationException))
              {
                // Same handling when any inner exception of an AggregateException is an
                // InvalidOperationException. Other exceptions reach the recovery and come out as
                // failed tuples.
                Logger.Warning(exception, "Backup of a contact '{@id}', action '{@action}' is skipped because of '{@exception}'", params_.contact.Id, params_.action, exception.Message);

                return (params_.contact, params_.action, true, false, (Exception)null);
              }
          }
        })
        .RecoverWithRetries(Configuration.Retries, new Predicate<Exception>[] { exception => !(exception is SelridorTaskCanceledException) },
          (exception, flow) => flow.Select(current => (current.contact, current.action, false, false, (Exception)exception)));

      // Both branches share one result type, so the merged stream feeds UnprotectedItemsFlow
      // directly.
      var merge = graphBuilder.Add(new Merge<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped, Exception failedException)>(2));

      graphBuilder.From(broadcast.Out(0)).Via(deleteContactFlow).To(merge.In(0));
      graphBuilder.From(broadcast.Out(1)).Via(backupContactFlow).To(merge.In(1));

      // The composite stage takes input at the broadcast and gives output from the merge.
      return new FlowShape<(GraphContact contact, Office365ChangeType action, string objectGuid), (GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped, Exception failedException)>(broadcast.In, merge.Out);
    }));

    #endregion

    /// <summary>
    /// The sink for retry passes, where skips and failures are logged as errors. A failed item gets
    /// no audit entry here; the final "Failed" entry is written after the last pass.
    /// </summary>
    internal Sink<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped), SysTask> ReBackupSink(OfficeTaskDetails task) => Sink.ForEach<(GraphContact contact, Office365ChangeType action, bool isBackedUp, bool isSkipped)>(current =>
    {
      switch (current.isBackedUp)
      {
        case true:
          Logger.Information("{@itemType} '{@versionGuid}', action '{@action}', status 'completed'", ItemType.Value, current.contact.Id, current.action);
          AddToAuditLog(current.contact, task.UserSettings.User.Email, "Completed", current.action, false);
          break;
        case false when current.isSkipped:
          Logger.Error("{@itemType} '{@versionGuid}', action '{@action}', status 'skipped'", ItemType.Value, current.contact.Id, current.action);
          AddToAuditLog(current.contact, task.UserSettings.User.Email, null, current.action, current.isSkipped);
          break;
        default:
          Logger.Error("{@itemType} '{@versionGuid}', action '{@action}', status 'failed'", ItemType.Value, current.contact.Id, current.action);
          break;
      }
    });

    #endregion
  }
}
