using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Utilities;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.MarkerHandlers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Utilities;
using Microsoft.Graph;
using Serilog;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Diagnostics;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    ///     Represents a class for performing a backup of an Exchange mailbox.
    /// </summary>
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        /// <summary>
        ///     Returns a flow of objects attempting to create and execute an activity on the specified Exchange
        ///     mailfolder.
        /// </summary>
        /// <param name="task">The task that initiated the backup.</param>
        /// <param name="targetContainers">The container(s) to backup to.</param>
        /// <returns>
        ///     An Akka.NET <see cref="Flow{TIn, TOut, TMat}"/> which accepts a <see cref="MailFolder"/>, processes the
        ///     activity, and returns a flow with a <see cref="MailFolder"/>, an <see cref="Office365ChangeType"/>,
        ///     and the <see cref="bool"/> result of the activity.
        /// </returns>
        private Flow<
            MailFolder,
            (MailFolder OfficeContainer,
            Office365ChangeType ActionName,
            bool ActionSuccessful),
            NotUsed> BackupMailFolderFlow(
            OfficeTaskDetails task,
            System.Collections.Concurrent.ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers) =>
            Flow.FromGraph(
                GraphDsl.Create(builder =>
                {
                    // With a single output, every folder goes down the one path wired below.
                    // Raising the port count needs a matching path for each added port, and the
                    // merge width must match it.
                    UniformFanOutShape<MailFolder, MailFolder> balancer =
                        builder.Add(new Balance<MailFolder>(1));

                    UniformFanInShape<
                        (MailFolder OfficeContainer,
                        Office365ChangeType ActionName,
                        bool ActionSuccessful),
                        (MailFolder OfficeContainer,
                        Office365ChangeType ActionName,
                        bool ActionSuccessful)> merge =
                        builder.Add(new Merge<(MailFolder, Office365ChangeType, bool)>(1));

                    Flow<
                        MailFolder,
                        (MailFolder OfficeContainer,
                         Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> ItemAction),
                        NotUsed> addActionToItemFlow = AddActionToMailFolder(task, targetContainers);

                    Flow<
                        (MailFolder OfficeContainer,
                         Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> ItemAction),
                        (MailFolder OfficeContainer,
                         Office365ChangeType ActionName,
                         bool ActionSuccessful),
                        NotUsed> executeActionFlow = ExecuteActionOnMailFolder(task, targetContainers);

                    // Actions must be attached before they are executed, because the execute stage
                    // consumes the folder paired with its change.
                    builder
                        .From(balancer)
                        .Via(addActionToItemFlow)
                        .Via(executeActionFlow)
                        .To(merge);

                    // The composite is exposed as one flow. It takes input at the balancer and
                    // emits at the merge.
                    return new FlowShape<MailFolder, (MailFolder, Office365ChangeType, bool)>(balancer.In, merge.Out);
                }));

        /// <summary>
        ///     Returns a sink of objects which evaluates the result of a processed Exchange mail folder.
        /// </summary>
        /// <param name="task">The task that initiated the backup.</param>
        /// <returns>
        ///     An Akka.NET <see cref="Sink{TIn, TMat}"/> which accepts a <see cref="MailFolder"/>, processes the
        ///     result and returns a <see cref="Task"/>.
        /// </returns>
        private Sink<
            (MailFolder OfficeContainer,
            Office365ChangeType ActionName,
            bool ActionSuccessful),
            Task> BackupMailFolderSink(OfficeTaskDetails task) =>
            Sink.ForEach<(MailFolder OfficeContainer, Office365ChangeType ActionName, bool ActionSuccessful)>(current =>
            {
                // Every folder result is counted here, whether it succeeded or failed. Only
                // successes reach the success counter below.
                _totalContainersCount.Next();

                if (current.ActionSuccessful)
                {
                    Logger.Information(
                        "{@containerType} '{@cloudContainerId}', action '{@action}', status 'succeeded'",
                        ContainerType.Value,
                        current.OfficeContainer.Id,
                        current.ActionName);

                    // Progress is reported as a count of one finished folder, with the task still
                    // in the running state.
                    Mediator.Publish(new DiagnosticData
                        (
                            task.Guid, 
                            task.FeatureId,
                            new Counter(null, 1, null, null, null, null),
                            null,
                            null,
                            TaskStateType.RUNNING
                        ), task.CancellationSource.Token
                    );

                    // This runs only on success, so the gap between this and the total count is
                    // the number of failed folders.
                    _successContainersCount.IncrementAndGet();
                }
                else
                {
                    // A failed folder is only logged, and the sink keeps consuming the remaining
                    // folders.
                    Logger.Error(
                        "{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'",
                        ContainerType.Value,
                        current.OfficeContainer.Id,
                        current.ActionName);
                }
            });

        /// <summary>
        ///     Returns a backup flow to be executed on an Exchange message instance.
        /// </summary>
        /// <param name="task">
        ///     The task that initiated the backup.
        /// </param>
        /// <param name="container">
        ///     The container to backup to.
        /// </param>
        /// <param name="sourceAccount">
        ///     The account belonging to the message to process.
        /// </param>
        /// <returns>
        ///     An Akka.Net <see cref="Flow{TIn, TOut, TMat}"/> which accepts a <see cref="Message"/> instance,
        ///     processes it, and returns the resultant instance with the applied action name, if any, the result of the
        ///     performed action, and the potential exception that has occurred.
        /// </returns>
        private Flow<
            Message,
            (Message OfficeItem,
            Office365ChangeType ActionName,
            bool ActionSuccessful,
            bool ProcessingFailed,
            Exception Exception),
            NotUsed> BackupMessageFlow(
                OfficeTaskDetails task,
                ProtectedObjectDetails container,
                User sourceAccount) =>
                Flow.FromGraph(
                    GraphDsl.Create(builder =>
                    {
                        // With a single output, every message goes down the one path wired below.
                        // The merge below must keep the same width.
                        UniformFanOutShape<Message, Message> balancer =
                            builder.Add(new Balance<Message>(1));

                        UniformFanInShape<
                            (Message OfficeItems,
                            Office365ChangeType ActionName,
                            bool ActionSuccessful,
                            bool ProcessingFailed,
                            Exception Exception),
                            (Message OfficeItems,
                            Office365ChangeType ActionName,
                            bool ActionSuccessful,
                            bool ProcessingFailed,
                            Exception Exception)> merge =
                            builder.Add(new Merge<(Message, Office365ChangeType, bool, bool, Exception)>(1));

                        Flow<
                            Message,
                            (Message OfficeItem,
                            Office365ChangeType ActionName,
                            string OriginalActionId),
                            NotUsed> decorateItemWithActionFlow = DecorateItemWithAction(task);

                        Flow<
                            (Message OfficeItem,
                            Office365ChangeType ActionName,
                            string OriginalActionId),
                            (Message OfficeItem,
                            Office365ChangeType ActionName,
                            bool ActionSuccessful,
                            bool ProcessingFailed,
                            Exception Exception),
                            NotUsed> executeActionFlow = ExecuteActionOnItem(
                                task,
                                container,
                                sourceAccount);

                        // Decoration must come first, because execution needs the change type and
                        // original ID that it produces.
                        builder
                            .From(balancer)
                            .Via(decorateItemWithActionFlow)
                            .Via(executeActionFlow)
                            .To(merge);

                        // The composite is exposed as one flow. It takes input at the balancer and
                        // emits at the merge.
                        return new FlowShape<
                            Message,
                            (Message, Office365ChangeType, bool, bool, Exception)>(balancer.In, merge.Out);
                    }));

        /// <summary>
        ///     Returns a flow returning objects with details of an item and an applied action name.
        /// </summary>
        /// <param name="task">
        ///     The task that initiated the backup.
        /// </param>
        /// <returns>
        ///     An Akka.NET <see cref="Flow{TIn, TOut, TMat}"/> which accepts a <see cref="Message"/> and returns a
        ///     flow with a <see cref="Message"/> instance, an <see cref="Office365ChangeType"/>, and the 
        ///     <see cref="string"/> ID of its original item.
        /// </returns>
        private Flow<
            Message,
            (Message OfficeItem,
            Office365ChangeType ActionName,
            string OriginalActionId),
            NotUsed> DecorateItemWithAction(OfficeTaskDetails task) =>
                Flow.Create<Message>().SelectAsync(1, async current =>
                {
                    // SelectAsync with a parallelism of 1 decorates one message at a time and
                    // keeps the incoming order.
                    try
                    {
                        Logger.Verbose("Start decorate message {message}", current.Id);

                        // A message with no parent folder is treated as soft-deleted, and any
                        // message that has one is treated as new. No other change type comes from
                        // this step except Unknown on failure.
                        Office365ChangeType action = current.ParentFolderId == null
                            ? Office365ChangeType.SoftDeleted
                            : Office365ChangeType.Add;

                        // Every stored item with this message's ID as its external source is read
                        // into a list, and only the last one's Guid is kept as the link to the
                        // earlier copy. When nothing is stored yet, LastOrDefault yields null and
                        // the original ID stays null.
                        string originalActionId = (await GetAllItemsByExternalSourceIdAsync(
                            current.Id,
                            task.CancellationSource.Token)
                            .ToListAsync())
                            .LastOrDefault()
                            ?.Guid;

                        Logger.Verbose("Finish Decorate message {Message} - {action}", current.Id, action);

                        return (current, action, originalActionId);
                    }
                    catch (SelridorTaskCanceledException)
                    {
                        // Cancellation is rethrown so it ends the stream. The catch below would
                        // otherwise swallow it and keep processing items.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        Logger.ErrorWithSource(
                            exception,
                            "has thrown an exception",
                            nameof(ExchangeMailboxBackup),
                            nameof(DecorateItemWithAction));

                        // Any other failure is recorded against the message ID instead of failing
                        // the stream, so one bad message does not stop the run.
                        ErrorHandler.SetError(current.Id, exception);

                        // The message still goes on to the execute stage, marked Unknown and with
                        // no original ID, so the next stage can tell it apart from a decorated
                        // item.
                        return (current, Office365ChangeType.Unknown, (string)null);
                    }
                });
    }
}
