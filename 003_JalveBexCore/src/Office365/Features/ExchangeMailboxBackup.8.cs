/*
 * Backs up a mailbox's folders incrementally: it fetches folder changes since the given
 * synchronization token, runs them through a folder backup flow and sink on a short-lived Akka
 * actor system, then yields the tracked container details. The concurrent map built first is
 * handed to the flow, and its final contents are what this method yields.
 */
namespace JalveBex.Core.Office365.Features
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Runtime.CompilerServices;

  using Akka.Actor;
  using Akka.Configuration;
  using Akka.Streams;
  using Akka.Streams.Dsl;

  using JalveBex.Core.Infrastructure.CodeCommitApproval;
  using JalveBex.Core.Infrastructure.Diagnostics;
  using JalveBex.Core.SelridorRestCommunication;
  using JalveBex.Core.SelridorRestCommunication.DTO;
  using JalveBex.Core.SelridorRestCommunication.DTO.Request;
  using JalveBex.Core.SelridorRestCommunication.DTO.Response;
  using JalveBex.Core.SelridorRestCommunication.Enum;
  using JalveBex.Core.Office365.BackupProvider;
  using JalveBex.Core.Office365.DTO;
  using JalveBex.Core.Office365.Enums;
  using JalveBex.Core.Office365.Tasks;

  using MediatR;

  using Microsoft.Graph;

  using Serilog;

  using WellKnownFolderName = Microsoft.Exchange.WebServices.Data.WellKnownFolderName;

  internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
  {
    #region Override Methods

    protected override async IAsyncEnumerable<ProtectedObjectDetails> ProtectContainersAsync(
      User sourceAccount,
      OfficeTaskDetails task,
      IReadOnlyCollection<ProtectedObjectDetails> containers,
      SynchronizationToken synchronizationToken)
    {
      // Without a forced full backup every known container is kept; with one, only containers
      // passing VerifySynchronizationTokenFunc are kept. Duplicate Guids make ToDictionary throw.
      var containerIncrementalGuidMap = new ConcurrentDictionary<string, ProtectedObjectDetails>(!task.Options.ForceFullBackup
        ? containers.ToDictionary(kvp => kvp.Guid, kvp => kvp)
        : containers.Where(VerifySynchronizationTokenFunc).ToDictionary(kvp => kvp.Guid, kvp => kvp));

      List<MailFolder> containersSource = null;

      try
      {
        // The actor system and materializer are disposed when the try block ends, after the stream
        // has completed.
        using var actorSystem = ActorSystem.Create("system", this.ActorConfiguration);
        using var actorMaterializer = actorSystem.Materializer();

        containersSource = await this._providerBase.GetIncrementalChangesAsync(
          sourceAccount.Id,
          synchronizationToken: synchronizationToken,
          cancellationToken: task.CancellationSource.Token).ToListAsync();

        // Publishes the total folder count as a running diagnostic before any folder is processed.
        await this.Mediator.Publish(
            new DiagnosticData(
              task.Guid,
              task.FeatureId,
              null,
              null,
              new TotalCounter(null, null, containersSource.Count()),
              TaskStateType.RUNNING),
            task.CancellationSource.Token);

        // If the stream fails, it is replaced with an empty source, up to 5 times. GetResult
        // blocks until the sink completes.
        Source.From(containersSource)
          .RecoverWithRetries(e => Source.Empty<MailFolder>(), 5)
          .Via(this.BackupMailFolderFlow(task, containerIncrementalGuidMap))
          .RunWith(this.BackupMailFolderSink(task), actorMaterializer)
          .GetAwaiter()
          .GetResult();

        // Only reached after the whole stream completes, so a failure leaves the global token
        // unchanged.
        this.TrySetGlobalSynchronizationToken(this._providerBase.SynchronizationToken);
      }
      catch
      {
        // Logs the fetched folders (null if the fetch itself failed) and rethrows unchanged.
        this.Logger.Error("Source containers: {@containers}", containersSource);
        throw;
      }

      var deletedItemsFolder = await this._providerBase.GetEntityAsync(
        sourceAccount.Id,
        WellKnownFolderName.DeletedItems.ToString(),
        cancellationToken: task.CancellationSource.Token);

      // Skips the container that compares equal to the Deleted Items folder's details.
      foreach (var container in containerIncrementalGuidMap.Values.Where(s => s != deletedItemsFolder.GetProtectedObjectDetails(sourceAccount.Id, null, this.Log)))
      {
        yield return container;
      }
    }

    #endregion
  }
}
