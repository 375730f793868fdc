/*
 * Turns each message reported for removal into a delete result: it looks up the message's stored
 * protected object by its id, and then either deletes that object or, when none is found, only
 * records the id as deleted. One lookup stage feeds a broadcast whose two filters are
 * complementary, so each element leaves through exactly one of two branches, and a merge joins
 * their outputs. Both branches write to shared feature state (_deletedItems,
 * AddDeleteObjectToDictionary, ErrorHandler), and each output's change type is set to Delete.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
  /// <summary>
  /// The incoming changeType and removeProtectedObjectGuid values are not read; the lookup key is
  /// item.Id. Output itemFound is true only when a delete call was actually made.
  /// </summary>
  private Flow<
    (ProtectedObjectDetails protectedObjectDetails, MessageItem item, Office365ChangeType changeType, string
      removeProtectedObjectGuid),
    (ProtectedObjectDetails protectedObjectDetails, MessageItem item, Office365ChangeType changeType, bool result,
      bool itemFound, Exception exception), NotUsed>
    RemoveItems(ICloudTask task)
  {
    return Flow.FromGraph(GraphDsl.Create(builder =>
    {
      // A balance with a single output simply forwards every element to the lookup stage.
      var roundRobinBalance = builder.Add(new Balance<(ProtectedObjectDetails protectedObjectDetails, MessageItem item,
        Office365ChangeType changeType, string removeProtectedObjectGuid)>(1));
      // Merge emits whichever branch is ready first, so output order can differ from input order.
      var fanIn =
        builder
          .Add(
            new Merge<(ProtectedObjectDetails protectedObjectDetails, MessageItem item, Office365ChangeType changeType
              , bool result, bool itemFound, Exception exception)>(2));

      // SelectAsync(1) allows one lookup at a time per element, in order.
      var deleteGuidSenderFlow = Flow.Create<(ProtectedObjectDetails protectedObjectDetails, MessageItem item,
        Office365ChangeType changeType, string removeProtectedObjectGuid)>()
        .SelectAsync(1, async current =>
        {
          try
          {
            Logger.Verbose("Remove message {Message}", current.item.Id);

            // When several stored objects share the external id, the last one not marked deleted
            // is used; no match yields null.
            var protectedObjectDetails = (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(
                current.item.Id!, task.CancellationSource.Token)).LastOrDefault(w => !w.Deleted);

            return (current.protectedObjectDetails, current.item, protectedObjectDetails, true);
          }
          catch (Exception ex)
          {
            // Interrupting exceptions are rethrown and fail the stream; all others become a failed
            // element.
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
              throw;
            }

            Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackupFeature),
              nameof(RemoveItems));

            ErrorHandler.SetError(current.item.Id!, ex);

            // The placeholder has an empty Guid, not null, so it goes to the found branch, where
            // result false stops it before any delete. For example, if the lookup throws, the
            // output is result false, itemFound false and no exception, because the error was
            // already recorded here.
            return (current.protectedObjectDetails, current.item, new ProtectedObjectDetails()
            {
              Guid = string.Empty,
              ExternalSourceId = string.Empty,
              Name = string.Empty,
              ParentGuid = string.Empty,
              LastVersion = new ProtectedObjectVersionDetails() {Guid = string.Empty}
            }, false);
          }
        });

      // Each element goes to both filters below; backpressure from either branch holds both.
      var deleteGuidDistribute =
        builder.Add(new Broadcast<(ProtectedObjectDetails protectedObjectDetails, MessageItem item,
          ProtectedObjectDetails? removeProtectedObjectGuid, bool result)>(2));
      // A null lookup result, or a null Guid, means nothing is stored to delete.
      var deleteGuidDistributeNotFoundFlow = Flow.Create<(ProtectedObjectDetails protectedObjectDetails,
          MessageItem item, ProtectedObjectDetails? removeProtectedObjectGuid,
          bool result)>()
        .Where(current => current.removeProtectedObjectGuid?.Guid == null)
        .Select(current => (current.protectedObjectDetails, current.item, current.result));

      // The complement of the not-found filter, including the empty-Guid placeholder.
      var deleteGuidDistributeFoundFlow = Flow.Create<(ProtectedObjectDetails protectedObjectDetails,
          MessageItem item, ProtectedObjectDetails? removeProtectedObjectGuid,
          bool result)>()
        .Where(current => current.removeProtectedObjectGuid?.Guid != null);


      // Not-found elements keep the lookup's result, normally true, and report itemFound false.
      var deleteDirectSenderFlow = Flow.FromFunction(
        (
          (ProtectedObjectDetails protectedObjectDetails, MessageItem item, bool result) current) =>
        {
          Logger.Verbose("Remove message (sender) {Message}", current.item.Id);

          // Remove mail guid from active list
          _deletedItems.Add(current.item.Id!);
          return (current.protectedObjectDetails, current.item, Office365ChangeType.Delete, current.result, false,
            (Exception?)null);
        });

      var deleteGuidDirectHandlerFlow = Flow.Create<(ProtectedObjectDetails protectedObjectDetails,
        MessageItem item, ProtectedObjectDetails? removeProtectedObjectGuid,
        bool result)>().SelectAsync(1, async current =>
      {
        try
        {
          Logger.Verbose("Remove message (directSender) {Message}", current.item.Id);

          // A failed lookup is passed on without a second delete attempt or error record.
          if (!current.result)
          {
            return (current.protectedObjectDetails, current.item, Office365ChangeType.Delete, current.result, false,
              (Exception?)null);
          }

          // The filter already excluded null here.
          ArgumentNullException.ThrowIfNull(current.removeProtectedObjectGuid, "current.ProtectedObjectDetails");
          var result = await _cloudRestService.DeleteProtectedObjectAsync(current.removeProtectedObjectGuid.Guid,
            task.CancellationSource.Token);

          // Add to internal delete/collection list
          var isMetadataLastVersion =
            !String.IsNullOrEmpty(current.removeProtectedObjectGuid.LastVersion?.Metadata?.Value);
          // Only objects whose last version has non-empty metadata are added to the internal
          // delete collection; the delete call itself does not depend on this.
          if (isMetadataLastVersion)
          {
            AddDeleteObjectToDictionary(current.item,
              current.removeProtectedObjectGuid.LastVersion!.Metadata!.Value);
          }

          // result is the delete call's return value, so a rejected delete reports false even
          // though itemFound is true.
          return (current.protectedObjectDetails, current.item, Office365ChangeType.Delete, result, true,
            (Exception?)null);
        }
        catch (Exception ex)
        {
          // Same rule as the lookup stage: interrupting exceptions stop the stream.
          if (TaskStateHandler.ShouldInterruptTask(ex))
          {
            throw;
          }

          Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackupFeature),
            nameof(RemoveItems));

          ErrorHandler.SetError(current.item.Id!, ex);

          // Unlike the lookup stage, this failure passes the exception on in the output.
          return (current.protectedObjectDetails, current.item, Office365ChangeType.Delete, false, false, ex);
        }
      });

      // Not-found path: lookup, broadcast, null filter, local removal, merge.
      builder.From(roundRobinBalance)
        .Via(deleteGuidSenderFlow)
        .Via(deleteGuidDistribute)
        .Via(deleteGuidDistributeNotFoundFlow)
        .Via(deleteDirectSenderFlow)
        .To(fanIn);

      // Found path takes the broadcast's second output into the delete stage.
      builder.From(deleteGuidDistribute)
        .Via(deleteGuidDistributeFoundFlow)
        .Via(deleteGuidDirectHandlerFlow)
        .To(fanIn);

      // The flow's inlet is the balance and its outlet is the merge, hiding both branches from
      // callers.
      return new FlowShape<(ProtectedObjectDetails protectedObjectDetails, MessageItem item, Office365ChangeType
        changeType, string removeProtectedObjectGuid), (
        ProtectedObjectDetails protectedObjectDetails, MessageItem item, Office365ChangeType changeType, bool result,
        bool itemFound, Exception exception)>(roundRobinBalance.In, fanIn.Out);
    }));
  }
}
