/*
 * Builds the Akka.Streams stages and helpers that an Exchange mailbox backup uses to move mail
 * folders and messages into protected-object storage. Message stages look up attachments, write
 * each message's bytes through StageProvider, remove deleted items from ProtectedObjectProvider,
 * and end in a sink that logs each result and writes audit entries. Folder changes are applied one
 * at a time against a ConcurrentDictionary of container details keyed by protected-object guid.
 * ExecuteActionOnMailFolder and MoveOrRenameContainer read and replace entries in that dictionary;
 * UpdateContainer replaces entries too. The counters _backupSize, _totalContainersCount and
 * _successContainersCount, together with ErrorHandler, collect totals and per-item failures across
 * stages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Mediator.Shared;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Flow;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services;
using MediatR;
using Microsoft.Graph;
using Newtonsoft.Json;
using Polly;
using Access = JalveBex.Core.Office365.Providers.Access;
using Serilog;
using Serilog.Events;

namespace JalveBex.Core.Office365.Features
{
      internal partial class ExchangeMailboxBackup :
      BackupFeatureBase<MailFolder, Message>
  {
    private EmailMetadata CreateMetadata(Message message, List<Attachment> attachments)
    {
      // ReceiveSentDateTime uses the received time when there is one, otherwise the sent time, as
      // UTC Unix milliseconds, and falls back to 0 when both are null. To, Cc and Bcc stay null
      // when the message has no such collection. Calendar.Method stores the message's OData type,
      // and each attachment keeps only its name and a size that defaults to 0.
      var metadata = new EmailMetadata
      {
        Date = message.SentReceivedTimeOrDefault(),
        ReceiveSentDateTime = (message.ReceivedDateTime ?? message.SentDateTime)?.ToUniversalTime().ToUnixTimeMilliseconds() ?? 0,
        From = message.From?.EmailAddress.Address,
        To = message.ToRecipients?.Select(s => s.EmailAddress.Address).ToList(),
        Cc = message.CcRecipients?.Select(s => s.EmailAddress.Address).ToList(),
        Bcc = message.BccRecipients?.Select(s => s.EmailAddress.Address).ToList(),
        Subject = message.Subject,
        Calendar = new EmailMetadata.EmailCalendar
        {
          Method = message.ODataType
        },
        Attachments = attachments.Select(s => new EmailMetadata.EmailAttachment
        {
          Name = s.Name,
          Size = s?.Size ?? 0
        }).ToList()
      };

      return metadata;
    }

    /// <summary>
    /// Takes the upstream result, including its metadata response and success flag, and writes one
    /// message's raw content to stage storage. It emits whether the write succeeded, the
    /// protected-object and temp guids, the incoming success flag in the "returned" slot, and any
    /// error. DeviceOutOfSpaceException is rethrown so that it fails the stream; every other caught
    /// exception becomes a failed tuple.
    /// </summary>
    private Flow<(Message message, Office365ChangeType office365ChangeType, string objectId, FileMetadataResponse fileMetadataResponse, bool success, Exception error), (Message message, Office365ChangeType office365ChangeType, bool success, string protectedObjectGuid, string tempGuid, bool returned, Exception error), NotUsed> SaveFilesToFileSystem(OfficeTaskDetails task, User sourceAccount)
    {
      // SelectAsync with parallelism 3 lets up to three messages download and save at once, while
      // results still leave in input order.
      return Flow.Create<(Message message, Office365ChangeType office365ChangeType, string objectId, FileMetadataResponse fileMetadataResponse, bool success, Exception error)>().SelectAsync(3, async data =>
      {
        try
        {
          // If there were error before, return result
          if (data.Item4 != null && !data.Item4.IsValid || data.Item5)
          {
            Logger.Verbose("Save to filesystem is failed for {message}", data.message.Id);
            // The condition reads as (invalid metadata) or (incoming flag true), because && binds
            // tighter than ||. When it holds, the item is passed on as failed with null guids and
            // nothing is written.
            return (data.message, data.office365ChangeType, false, null, null, data.Item5, data.Item6);
          }

          Logger.Verbose("Start save to filesystem for {message}", data.message.Id);

          // The byte length is kept in AdditionalData["size"] for later stages. An empty array is
          // written as Stream.Null, so a zero-length item adds 0 to _backupSize and to the
          // diagnostic delta.
          var file = await _messageProvider.GetValueAsync(sourceAccount.Id, data.message.Id);
          data.message.AdditionalData["size"] = (long)file.Length;
          await using var stream = file.Length > 0 ? new MemoryStream(file) : Stream.Null;
 
          // Only the bytes that were actually written are added to the running backup size, and
          // only after SaveAsync completes.
          await StageProvider.SaveAsync(stream, data.fileMetadataResponse);
          _backupSize.AddAndGet(stream.Length);

          // The diagnostic carries the byte delta for this one message, so receivers can add it to
          // a running total. It is cancelled with the task's token.
          await Mediator.Publish(new DiagnosticData(
            task.Guid,
            task.FeatureId,
            null,
            new DeltaCounter(null, stream.Length),
            null,
            TaskStateType.RUNNING
          ), task.CancellationSource.Token);

          Logger.Verbose("Finish save to filesystem for {message}", data.message.Id);
          // On success the guids come from the metadata response, which must be non-null on this
          // path. The catch blocks below use ?. because the failure may have happened before that
          // was checked.
          return (data.message, data.office365ChangeType, true, data.fileMetadataResponse.ProtectedObjectGuid, data.fileMetadataResponse.TempGuid, data.Item5, data.Item6);
        }
        catch (ServiceException ex) when (ex.IsMatch("ErrorItemNotFound"))
        {
          // An item that Graph reports as ErrorItemNotFound is only warned about. It is not
          // recorded in ErrorHandler, but it is still emitted as unsuccessful together with the
          // exception.
          Logger.WarningWithSource("item {item} is skip by {errorCode}", nameof(ExchangeMailboxBackup), "SaveFileToFileSystem", data.message.Id, ex.Error.Code);
          return (data.message, data.office365ChangeType, false, data.fileMetadataResponse?.ProtectedObjectGuid, data.fileMetadataResponse?.TempGuid, data.Item5, ex);
        }
        catch (InvalidFileSizeException ex)
        {
          // A size mismatch is logged with the temp guid and is also recorded against the message
          // id in ErrorHandler, so the failure is reported for that item.
          Logger.Error("Files size don't match. File details: Name={dataMessageId}.eml, TempGuid={dataMetadataResponseTempFileName}, Id={dataMessageId}", data.message.Id, data.fileMetadataResponse.TempGuid, data.message.Id );
          ErrorHandler.SetError(data.message.Id, ex);
          return (data.message, data.office365ChangeType, false, data.fileMetadataResponse?.ProtectedObjectGuid,
            data.fileMetadataResponse?.TempGuid, data.Item5, ex);
        }
        catch (DeviceOutOfSpaceException) { throw; }

        catch (Exception ex)
        {
          Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup), nameof(SaveFilesToFileSystem));
          ErrorHandler.SetError(data.message.Id, ex);
          return (data.message, data.office365ChangeType, false, data.fileMetadataResponse?.ProtectedObjectGuid, data.fileMetadataResponse?.TempGuid, data.Item5, ex);
        }
      });
    }

    /// <summary>
    /// Applies one folder change (Add, Update or Delete) to the matching protected-object container
    /// and emits the folder, the change type and whether the action succeeded. targetContainers is
    /// read and changed here, so changes must reach it in a consistent order.
    /// </summary>
    private Flow<(MailFolder folder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> containerChanges), (MailFolder folder, Office365ChangeType office365ChangeType, bool success), NotUsed> ExecuteActionOnMailFolder(OfficeTaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
    {
      // Parallelism 1 applies folder changes strictly one after another, which keeps parent/child
      // container updates in order.
      return Flow.Create<(MailFolder folder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> containerChanges)>().SelectAsync(1, async data =>
      {
        bool result = false;
        // Cancellation is checked before any remote call is made for this folder.
        task.CancellationSource.Token.ThrowIfCancellationRequested();

        switch (data.containerChanges.Office365ChangeType)
        {
          case Office365ChangeType.Add:
          {
            var container = data.containerChanges.ResultSourceObject;
            // The id parsed from the folder's AdditionalData decides between patching an existing
            // protected object and creating a new container.
            var (exist, protectedObject) = await ProtectedObjectProvider.ExistElementAsync(ParseIdFromAdditionalData(data.folder.AdditionalData).ToString());
            if (exist)
            {
              task.CancellationSource.Token.ThrowIfCancellationRequested();
              // An existing object is patched in place with the folder's current display name and
              // parent folder id. A null response makes the result false and leaves
              // targetContainers unchanged.
              var newProtectedObject = await ((IProtectedObjects)_selridorRestService).UpdateProtectedObjectAsync(protectedObject.Guid, new ProtectedObjectsPatchRequest()
              {
                Name = data.folder.DisplayName,
                ExternalSourceId = data.folder.ParentFolderId
              }, new PolicyExecutionContext(null, Logger, protectedObject.ParentGuid, container.Path, data.folder.Id, "AddUpdateOrDelete"));

              if (newProtectedObject == null)
              {
                result = false;
                break;
              }

              // The patched details replace the cached entry under the same guid, so later lookups
              // see the new name and parent.
              targetContainers[protectedObject.Guid] = newProtectedObject;
              result = true;
              break;
            }

            // A new container is registered in ProtectedObjectProvider only after the remote
            // create succeeds.
            result = await CreateContainerAsync(task, container, data.folder.DisplayName, data.folder.AdditionalData);
            if (result)
            {
                await ProtectedObjectProvider.RunAsync(new CreateProtectedObject(ParseIdFromAdditionalData(data.folder.AdditionalData), OfficeProtectedData.FromResponseData(container)));
            }
            break;
          }
          case Office365ChangeType.Update:
          {
              // The Polly policy retries up to 3 times with 60 seconds between attempts, so there
              // are at most 4 attempts and about 3 minutes of waiting. If the last attempt also
              // throws, the exception leaves this stage.
              await Policy.Handle<Exception>()
                  .WaitAndRetryAsync(
                      3,
                      a => TimeSpan.FromSeconds(60)
                  ).ExecuteAsync(async () =>
                  {
                      var (exist, protectedObject) = await ProtectedObjectProvider.ExistElementAsync(
                          ParseIdFromAdditionalData(data.folder.AdditionalData).ToString());
                      // These two flags only shape the warning text below. The move-or-rename runs
                      // whether or not anything actually changed.
                      var parentFolderChanged = !protectedObject.ExternalSourceId.Equals(data.folder.ParentFolderId);
                      var nameChanged = !protectedObject.Name.Equals(data.folder.DisplayName);

                      // The new parent is looked up in targetContainers by the guid of the changed
                      // object's parent, so that parent must already be cached.
                      result =
                          MoveOrRenameContainer(
                              task,
                              targetContainers,
                              protectedObject.Guid,
                              targetContainers[data.containerChanges.ResultSourceObject.Parent.Guid],
                              data.folder.DisplayName
                          );
                      
                      if (!result)
                      {
                        Logger.Warning("Folder update has been commited with error. {originalErrorAt}{ jobTaskId}{ officeObjectId}{ protectedObjectId}{ originalName}{ newName}{ originalParentId}{ newParentId}",
                            nameof(ExchangeMailboxBackup),
                            task.Guid,
                            protectedObject.OfficeObjectId,
                            protectedObject.Guid,
                            protectedObject.Name,
                            data.folder.DisplayName,
                            protectedObject.ExternalSourceId, 
                            data.folder.ParentFolderId
                            );
                        // Throwing here makes a failed move or rename count as a failed attempt,
                        // so the retry policy runs it again.
                        throw new Exception("Folder update action has been failed. Folder has been updated with errors.");
                      }

                      // Failing to update the local table is only logged and does not start
                      // another attempt.
                      var (updated, _) = await ProtectedObjectProvider.UpdateFromResponseAsync(data.containerChanges.ResultSourceObject);
                      
                      if(!updated) Logger.Warning("Error during updating ProtectedObject table when Moving('{movedTo}') or renaming('{renamedTo}') containers in JobTask '{jobId}'.", nameChanged? data.folder.DisplayName : "-", parentFolderChanged? targetContainers[data.containerChanges.ResultSourceObject.Parent.Guid].Path + targetContainers[data.containerChanges.ResultSourceObject.Parent.Guid].Name : "-", task.JobTaskId);
                  });

              break;
          }
          case Office365ChangeType.Delete:
          {
              // Uses the same retry policy as Update: up to 4 attempts, 60 seconds apart.
              await Policy.Handle<Exception>()
                  .WaitAndRetryAsync(
                      3,
                      a => TimeSpan.FromSeconds(60)
                  ).ExecuteAsync(async () =>
                  {
                      var (exist, protectedObject) = await ProtectedObjectProvider.ExistElementAsync(
                          ParseIdFromAdditionalData(data.folder.AdditionalData).ToString());

                      // The container to remove comes from targetContainers by the protected
                      // object's guid.
                      result = await RemoveContainerAsync(task, targetContainers[protectedObject.Guid], task.CancellationSource.Token);
                      
                      // A failed remote removal is logged, but the soft delete below still runs.
                      if(!result) Logger.Error("{mailFolder} wasn't removed.", data.folder);
                      
                      // The soft delete is filtered on the guid with the query syntax
                      // "guid.eq.<guid>" and returns true when the delegate finishes.
                      var updated = await Access.Query<ProtectedObject>(qp =>
                      {
                          qp.Where($"guid.eq.{protectedObject.Guid}");
                      }).ExecuteAsync(async q =>
                      {
                          await q.SoftDeleteAsync();
                          return true;
                      });
                      
                      if(!updated) Logger.Warning("Error during updating ProtectedObject table when Deleting container in JobTask '{jobId}'. ('{protectedObjectId}' - '{path}{name}')", task.JobTaskId, protectedObject.Guid, protectedObject.Path, protectedObject.Name);
                  });
              break;
          }

          default:
            // Any change type other than Add, Update or Delete throws, which fails the stage.
            throw new Exception("The change type is not exist");
        }

        Logger.Verbose("{change} for '{folderId}' MailFolder executed", data.containerChanges.Office365ChangeType, data.folder.Id);
        return (data.folder, data.containerChanges.Office365ChangeType, result);
      });
    }

    /// <summary>
    /// Moves or renames a container by deleting it remotely and recreating it with its subtree
    /// under newParent with newName. When either argument is null, the current parent or name is
    /// used. It returns false if removal, root creation or any child creation fails, and also on
    /// unexpected errors, which are logged. SelridorTaskCanceledException is rethrown.
    /// </summary>
    private bool MoveOrRenameContainer(
        OfficeTaskDetails task,
        ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers,
        string containerGuid,
        ProtectedObjectDetails newParent = null,
        string newName = null
    )
    {
      try
      {
        var rootContainer = targetContainers[containerGuid];
        // The selection keeps entries that are not deleted and whose Path sits under
        // rootPath/rootName. It is sorted by the number of '/' and then by name, so parents come
        // before children. For example, with root Path "/a" and Name "b", "/a/b" and "/a/b/c"
        // match but "/a/bc" does not.
        var descendantsAndItself = targetContainers.Where(item =>
          (item.Value.Path == rootContainer.Path + "/" + rootContainer.Name ||
           item.Value.Path.StartsWith(rootContainer.Path + "/" + rootContainer.Name + "/")) &&
          !item.Value.Deleted
        ).OrderBy(item => item.Value.Path.Count(c => c == '/')).ThenBy(item => item.Value.Name).ToList();

        // The remote removal is awaited synchronously with CancellationToken.None, so it is not
        // interrupted by task cancellation.
        var removeResult = RemoveContainerAsync(task, rootContainer, CancellationToken.None).GetAwaiter().GetResult();
        if (!removeResult) return false;

        // Cached entries are only marked Deleted, never removed, so the old guids stay in the
        // dictionary.
        rootContainer.Deleted = true;
        descendantsAndItself.ForEach(item => item.Value.Deleted = true);

        newParent = newParent ?? targetContainers[rootContainer.Parent.Guid];
        newName = newName ?? rootContainer.Name;

        // The recreated root keeps the old ExternalSourceId and is stamped with the current UTC
        // time in Unix milliseconds.
        ProtectedObjectDetails result = CreateContainer(task, newParent, newName, 
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), rootContainer.ExternalSourceId);
        if (result == null) return false;     

        // This map takes old guids to recreated details. With old R, child C and grandchild G, it
        // holds R→R' first; C is then created under R' and added as C→C', and G is created under
        // C'. The depth ordering makes sure each parent is mapped before its children.
        var newTargetContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>()
        {
          [rootContainer.Guid] = result
        };

        var allCreated = true;
        foreach (var item in descendantsAndItself)
        {
          // The total counter rises before each child attempt, and the success counter rises only
          // after that child is created.
          _totalContainersCount.Next();

          ProtectedObjectDetails createContainer = CreateContainer(task, newTargetContainers[item.Value.Parent.Guid], item.Value.Name, 
              DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), item.Value.ExternalSourceId);
          // A failed child creation stops the loop and the method returns false. Any
          // descendants not yet recreated are left marked Deleted.
          if (createContainer == null)
          {
            allCreated = false;
            break;
          }

          newTargetContainers.TryAdd(item.Value.Guid, createContainer);

          // One diagnostic counter unit is published for each recreated child container.
          Mediator.Publish(new DiagnosticData(
            task.Guid,
            task.FeatureId,
            new Counter(null, 1),
            null,
            null,
            TaskStateType.RUNNING
          ), task.CancellationSource.Token);

          _successContainersCount.Next();
        }

        // Recreated entries are added under their new guids. TryAdd leaves any entry that already
        // has the same key.
        newTargetContainers.ToList().ForEach(ntc => {
          targetContainers.TryAdd(ntc.Value.Guid, ntc.Value);
        });
        newTargetContainers.Clear();

        return allCreated;
      }
      catch (SelridorTaskCanceledException) { throw; }
      catch (Exception e)
      {
        Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeMailboxBackup), nameof(MoveOrRenameContainer));
        return false;
      }
    }

    /// <summary>
    /// Sink that turns each item result into a log line and, where applicable, an audit entry. It
    /// handles Add and Delete only.
    /// </summary>
    private Sink<(Message message, Office365ChangeType office365ChangeType, bool success, bool skip), Task> ReBackupItemsSink(string userAccountEmail)
    {
      // Up to 255 items are handled at once, so audit entries can be written in any order.
      return Sink.ForEachParallel<(Message message, Office365ChangeType office365ChangeType, bool success, bool skip)>(255, current =>
      {
        switch (current.office365ChangeType)
        {
          case Office365ChangeType.Add:
          case Office365ChangeType.Delete:
            if (current.success)
            {
              Logger.Information("'{@it}' '{@messageId}', action '{@action}', status 'completed'", ItemType.Value, current.message.Id, current.office365ChangeType);
              // The ternary always passes the current change type on, because only Add and Delete
              // reach this case.
              AddToAuditLog(
                current.message, 
                userAccountEmail, 
                "Completed", 
                current.office365ChangeType == Office365ChangeType.Add 
                  ? Office365ChangeType.Add 
                  : Office365ChangeType.Delete
              );
            }
            else
            {
              if (current.skip)
              {
                Logger.Error("'{@it}' '{@messageId}', action '{@action}', status 'skipped'", ItemType.Value, current.message.Id, current.office365ChangeType);
                // Skipped items get an audit entry with a null status and the skip flag. Failed
                // items that are not skipped are only logged.
                AddToAuditLog(current.message, userAccountEmail, null, current.office365ChangeType, current.skip);
              }
              else
              {
                Logger.Error("'{@it}' '{@messageId}', action '{@action}', status 'failed'", ItemType.Value, current.message.Id, current.office365ChangeType);
              }
            }
            break;
          default:
            // Any other change type throws, which fails the sink's completion task.
            throw new NotImplementedException("Action has not been implemented yet");
        }
      });
    }

    /// <summary>
    /// Flow that removes each message's protected object. Every output has success set to true and
    /// error set to null; skip is true when no such object existed.
    /// </summary>
    private Flow<(Message message, Office365ChangeType office365ChangeType, string objectId), (Message message, Office365ChangeType office365ChangeType, bool success, bool skip, Exception error), NotUsed> RemoveItems(OfficeTaskDetails task, ProtectedObjectDetails container, User sourceAccount)
    {
      return Flow.FromGraph(GraphDsl.Create<FlowShape<(Message message, Office365ChangeType office365ChangeType, string objectId), (Message message, Office365ChangeType office365ChangeType, bool success, bool skip, Exception error)>>(builder =>
      {
        // The entry and exit stages pass data through unchanged. The middle stage is marked Async,
        // so it runs behind its own asynchronous boundary with up to three lookups at once.
        var source = builder.Add(Flow.Create<(Message message, Office365ChangeType office365ChangeType, string objectId)>());
        var create = builder.Add(Flow.Create<(Message message, Office365ChangeType office365ChangeType, string objectId)>().SelectAsync(3, async data =>
        {
          Logger.Verbose("Start remove from ProtectedObjects for {message}", data.message.Id);

          // The object id is the last '/'-separated segment of AdditionalData["ProtectedObject"].
          // For example, "x/y/abc" gives "abc".
          var path = data.message.AdditionalData["ProtectedObject"].ToString()!.Split("/").ToArray();
          var objectId = path.Last();

          var (exist, item) = await ProtectedObjectProvider.ExistElementAsync(objectId);

          if (Logger.IsEnabled(LogEventLevel.Verbose))
          {
            Logger.Verbose("Object {objectId} status is {status}", item?.Guid, exist);
          }

          // Only an existing object is deleted. A missing one is reported as a skip, not a
          // failure.
          if (exist)
          {
            await ProtectedObjectProvider.DeleteAsync(objectId);
            return (data.message, data.office365ChangeType, true, false, (Exception)null);
          }

          return (data.message, data.office365ChangeType, true, true, (Exception)null);
        }).Async);
        // The exit stage's element names differ from the outer shape's, but the tuple types match,
        // so the outlet fits the declared FlowShape.
        var response = builder.Add(Flow.Create<(Message message, Office365ChangeType office365ChangeType, bool result, bool skip, Exception error)>());

        builder.From(source).Via(create).To(response);

        return new FlowShape<(Message message, Office365ChangeType office365ChangeType, string objectId), (Message message, Office365ChangeType office365ChangeType, bool success, bool skip, Exception error)>(source.Inlet, response.Outlet);
      }));
    }

    /// <summary>
    /// Restores a deleted message's fields from its stored JSON EmailMetadata, reversing the
    /// conversion that CreateMetadata performs.
    /// </summary>
    private void AddDeleteObjectToDictionary(Message current, string metadata)
    {
      var metadataObject = JsonConvert.DeserializeObject<EmailMetadata>(metadata);

      current.AdditionalData ??= new Dictionary<string, object>();
      // Stored Unix milliseconds become a DateTimeOffset again; a stored 0 gives the Unix epoch.
      current.AdditionalData["ReceiveSentDateTime"] = DateTimeOffset.FromUnixTimeMilliseconds(metadataObject.ReceiveSentDateTime);
      current.Subject = metadataObject.Subject;
    }

    /// <summary>
    /// Attaches attachment details to each message, one message at a time. Each output is marked
    /// successful with a null error; exceptions other than the 404 case below leave the stage.
    /// </summary>
    private Flow<(Message message, Office365ChangeType office365ChangeType, string objectId), (Message message, Office365ChangeType office365ChangeType, string objectId, List<Attachment> attachments, bool success, Exception error), NotUsed> GetAttachmentsInformation(string userId)
    {
      return Flow.Create<(Message message, Office365ChangeType office365ChangeType, string objectId)>().SelectAsync(1, async data =>
      {
        // Attachments are fetched only for messages that carry a non-null "ProtectedObject" entry;
        // all others get an empty list.
        if (data.message.AdditionalData != null && data.message.AdditionalData.ContainsKey("ProtectedObject") && data.message.AdditionalData["ProtectedObject"] != null)
        {
          try
          {
            var attachments = await _mailFolderProvider.AttachmentsAsync(userId, data.message);
            return (data.message, data.office365ChangeType, data.objectId, attachments, true, (Exception)null);
          }
          catch (ServiceException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
          {
            Logger.Warning(ex, "The message was not found (item {ItemGuid} in item tree)", data.message.Id);
            // A 404 from Graph is treated as "no attachments" rather than as a failure.
            return (data.message, data.office365ChangeType, data.objectId, new List<Attachment>(), true, (Exception)null);
          }
        }

        return (data.message, data.office365ChangeType, data.objectId, new List<Attachment>(), true, (Exception)null);
      });
    }

    /// <summary>
    /// Sends a synchronous patch for one container with only the fields that were given, and on
    /// success replaces the cached entry. It returns false and leaves the cache untouched when the
    /// service returns null.
    /// </summary>
    private bool UpdateContainer(OfficeTaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers, string containerGuid, bool? isRemoved, string externalSourceId)
    {
      var request = new ProtectedObjectsPatchRequest();

      // A null isRemoved leaves Deleted out of the patch, and a blank externalSourceId is not
      // sent, so neither overwrites the stored value.
      if (isRemoved != null) request.Deleted = isRemoved.Value;
      if (!string.IsNullOrWhiteSpace(externalSourceId)) request.ExternalSourceId = externalSourceId;

      // Cancellation is checked right before the blocking service call.
      task.CancellationSource.Token.ThrowIfCancellationRequested();
      var result = ((IProtectedObjects)_selridorRestService).UpdateProtectedObject(containerGuid, request);
      if (result == null) return false;
      targetContainers[containerGuid] = result;
      return true;
    }

    /// <summary>
    /// Each property getter builds a new Lazy, so values are not shared between calls.
    /// ItemType.Value is what appears as the item type in the sink's log lines.
    /// </summary>
    internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);
    internal override Lazy<string> FeatureName => new Lazy<string>("mailbox");
    internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.EMAIL);
  }
}
