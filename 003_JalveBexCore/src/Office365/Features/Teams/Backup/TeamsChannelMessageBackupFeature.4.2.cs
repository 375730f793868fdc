/*
 * Runs one batch of Teams channel message changes through backup and streams a ResultBackupMessage
 * for each item as it is settled. Items that already carry an exception are reported first, then
 * delete and ignore changes are handled. The rest are fetched as metadata under a retry policy,
 * with throttling and optional user impersonation, then sent, saved in parallel and confirmed.
 * Progress, logs and stored errors are updated only after the final confirmation step.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Data.Entities;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.IO;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Error;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.GraphApi;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Repository;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Sets the protection task to backup type changed files and emails from Teams channel messages.
        /// </summary>
        /// <param name="cloudTask">Protection task with all needed parameters for backup task.</param>
        /// <returns>The asynchronous task.</returns>
        public async IAsyncEnumerable<ResultBackupMessage> ProcessBackupTaskAsync(ICloudTask cloudTask, IEWSProvider ewsProvider, bool teamsProtectedApiSupported, IEnumerable<DetailsBackupMessage> teamsMessages, string channelGuid, FeatureHelper featureHelper, ProtectedObjectDetails container, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The input is enumerated once into a list because both the failure pass and the
            // grouping below read it again.
            var errorMessages = teamsMessages.ToList();

            foreach (var message in errorMessages.Where(w => w.Exception != null))
            {
                // Each item that arrived with an exception becomes a failed result carrying that
                // exception, with zero size and an empty list.
                yield return new ResultBackupMessage(message.EmailMessage, message.Action, false, 0, null, null, message.Exception, null, null, null, Enumerable.Empty<string>().ToList());
            }

            // Only items whose exception passes ShouldProcess are grouped by change type. A lookup
            // returns an empty sequence for a missing key, so the Delete and Ignore indexers below
            // work even when the batch has none.
            var messagesGrouped = errorMessages.Where(w => ShouldProcess(w.Exception)).ToLookup(m => m.Action);

            // Deletions are resolved before anything is fetched, and their results go straight to
            // the caller.
            var deletedMessages = await RemoveItems(messagesGrouped[Office365ChangeType.Delete].ToList(), featureHelper, cancellationToken);
            foreach (var message in deletedMessages)
            {
                yield return message;
            }

            var ignoreMessages = await SkipItems(messagesGrouped[Office365ChangeType.Ignore].ToList(), cancellationToken);
            foreach (var message in ignoreMessages)
            {
                featureHelper.Logger.Information("{FileType} '{EmailId}', action '{Action}', status 'skipped'", 
                    ProtectedObjectType.Calendar, message.EmailMessage.Id?.UniqueId, message.Action);
                yield return message;
            }

            var detailsMessages = await DetailsBackupMessageList(featureHelper, ewsProvider, teamsProtectedApiSupported, messagesGrouped, cancellationToken);

            // Items are fetched lazily, one at a time, as ToListAsync reads the sequence. The
            // first tuple element is never used, and a default message marks an item to drop.
            var messageMetadataList = detailsMessages.ToAsyncEnumerable().SelectAwait(async s => 
            {
                var (_, message) = await RetryPolicy.ExecuteAsync<(string, DetailsBackupMessage)>(
                    async (ctx) =>
                    {
                        var confirmRetry = ctx.TryGetCurrentErrorResponseBase(out ErrorResponseBase errorResponse);
                        // A mapped user is fetched and impersonated only when the retry context
                        // holds no current error response and ShouldAttemptGettingMappedUser
                        // allows it. If no user is found, the current identity stays.
                        if (!confirmRetry && ctx.ShouldAttemptGettingMappedUser())
                        {
                            var userDetails = await featureHelper.GetMappedUserAsync(ProtectedObjectType.Calendar, cloudTask.CancellationSource.Token, featureHelper.GetUserLastException(), featureHelper.GetReportInstance(), featureHelper.VaultSecret);
                            if (userDetails != null)
                                await ewsProvider.ImpersonateUserAsync(userDetails);
                        }

                        // Every attempt, including retries, waits on the throttle processor for
                        // the mailbox endpoint before calling Exchange.
                        await _throttleProcessor.DelayExecutionAsync("mailbox", EndpointExchange, null);

                        try
                        {
                            var (_, metadata) = await GetMessageMetadataAsync(s, channelGuid, featureHelper, ewsProvider, cloudTask.User, cloudTask.CancellationSource.Token);
                            return (null, metadata);
                        }
                        catch (InvalidRequestServiceException exc) when (exc.ErrorCode == ServiceError.ErrorNameResolutionNoResults)
                        {
                            // A name resolution with no results counts as a skip only when the
                            // protected Teams API is unsupported. Otherwise the exception is
                            // rethrown to the retry policy.
                            if (!teamsProtectedApiSupported)
                            {
                                _logger.Information("{FileType} '{EmailId}', action '{Action}', status 'skipped', error code '{ErrorCode}'", 
                                    ProtectedObjectType.Calendar, s.EmailMessage?.Id?.UniqueId, s.Action, exc.ErrorCode);
                                return (null, default);
                            }

                            throw;
                        }
                        catch (ServiceResponseException exc) when (string.Compare(exc.ErrorCode.ToString(), "DLPPolicyCannotSyncProtectedMail", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // A DLP sync refusal is recorded as an error for the item but not
                            // rethrown, so the item is dropped rather than retried.
                            featureHelper.ErrorHandler.AddError(cloudTask, s.AttachmentEntityId, 0, new Exception(exc.Message), "{EmailMessage}: {Message}", s, exc.Message);
                            return (null, default);
                        }
                        catch (Exception exc)
                        {
                            // Any other failure is recorded and rethrown to the retry policy. An
                            // exception that still escapes the policy ends the whole enumeration.
                            featureHelper.ErrorHandler.AddError(cloudTask, s.AttachmentEntityId, 0, exc, "{EmailMessage}: {Message}", s, exc.Message);
                            throw;
                        }
                    },
                    CreateRetryContext(featureHelper, cloudTask));

                return message;
            });

            // Dropped items arrive as null and are removed here, so the later stages see only
            // fetched metadata.
            var messageList = await messageMetadataList.Where(w => w != null).ToListAsync(cloudTask.CancellationSource.Token);
            var metadataMessages = await SendMetadataFiles(messageList, container, featureHelper, cloudTask.CancellationSource.Token);
            // Each message's SaveFilesToFileSystem call goes through the parallel runner, and the
            // resulting stages are then confirmed together.
            var stages = await _saveFilesToFileSystemParallelRunner.RunParallelAsync(metadataMessages, (message) => () => SaveFilesToFileSystem(ewsProvider, message, featureHelper, cloudTask.CancellationSource.Token));
            var results = await SendConfirmationSavedFilesAsync(stages, cloudTask.CancellationSource.Token, featureHelper);
            // Only the confirmed results are counted here, so the earlier error, delete and skip
            // results are not part of this figure.
            _featureHelper.SetProgress(cloudTask, null, results.Count);
            foreach (var message in results)
            {
                if (message.BackedUp)
                {
                    featureHelper.Logger.Debug("{FileType} '{EmailId}', action '{Action}', status 'completed'", 
                        ProtectedObjectType.Calendar, message.EmailMessage.Id?.UniqueId ?? string.Empty, message.Action);
                    // A backed-up item adds its size and a count of one in the first counter slot.
                    // Its stored error is cleared by unique id, and items without an id keep
                    // theirs.
                    _featureHelper.SetProgress(cloudTask, message.Size, default, default, new Counter(1, default, default));
                    if (message.EmailMessage.Id?.UniqueId != null)
                    {
                        featureHelper.ErrorHandler.ClearError(message.EmailMessage.Id.UniqueId);
                    }
                }
                else
                {
                    // A failed item adds one in the third counter slot and keeps any stored error.
                    _featureHelper.SetProgress(cloudTask, default, default, default, new Counter(default, default, 1));
                    featureHelper.Logger.Error("{FileType} '{EmailId}', action '{Action}', status 'failed'", 
                        ProtectedObjectType.Calendar, message.EmailMessage.Id?.UniqueId, message.Action);
                }

                yield return message;
            }
        }
    }
}
