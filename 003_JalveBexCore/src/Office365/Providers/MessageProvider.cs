/*
 * Reads, deletes and tags a user's mail messages through the Microsoft Graph client from
 * IMSGraphProvider, converting message IDs between Graph and EWS formats with EwsConverter. The
 * delta method streams a folder's changed messages page by page and keeps the public
 * SynchronizationToken up to date as it goes, so the token should be read only after the stream
 * has been enumerated to the end. MIME download goes through GetValueAsync, which on an
 * access-denied error checks the attachment list with GetAttachmentsInformationAsync.
 * BatchGetMessagesMimeAsync calls GetValueAsync once per EWS ID and turns each failure into a
 * result entry instead of an exception. TransferTimeHandler is started and stopped around the
 * delta page fetches and the MIME download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Serilog;
using Attachment = Microsoft.Graph.Attachment;
using Message = Microsoft.Graph.Message;

namespace JalveBex.Core.Office365.Providers
{
    /// <summary>
    /// Message access on top of Graph, with each returned ID in EWS format; one instance carries
    /// the delta token between calls through SynchronizationToken.
    /// </summary>
    public class MessageProvider : ExchangeProvider<Message>, IMessageProvider, IDisposable
    {
        private readonly IMSGraphProvider _graphProvider;

        private TransferTimeHandler TransferTimeHandler { get; }
        private Configuration Configuration { get; }

        /// <summary>
        /// Starts as a new, unset token. It is replaced when a valid incoming token is accepted,
        /// after each delta page that yields one, and again after the last page.
        /// </summary>
        public SynchronizationToken SynchronizationToken { get; private set; }

        public MessageProvider(
            ILogger logger,
            TransferTimeHandler transferTimeHandler,
            Configuration configuration,
            IMSGraphProvider graphProvider) : base(logger)
        {
            _graphProvider = graphProvider;
            SynchronizationToken = new SynchronizationToken();
            TransferTimeHandler = transferTimeHandler;
            Configuration = configuration;
        }

        /// <summary>
        /// Takes the same four arguments as the constructor, so it can be used to create providers
        /// whose logger, timer, configuration and Graph source differ per call.
        /// </summary>
        public delegate IMessageProvider Factory(
            ILogger logger,
            TransferTimeHandler transferTimeHandler,
            Configuration configuration,
            IMSGraphProvider graphProvider);

        #region IDisposable

        /// <summary>
        /// Empty: the provider holds no resources of its own, and the injected Graph provider is
        /// not disposed here.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// A null token is replaced by CancellationToken.None, so the delete request cannot be
        /// cancelled by the caller.
        /// </summary>
        public async Task DeleteAsync(string userId, string messageId, CancellationToken? token)
        {
            userId.ThrowIfNullOrWhiteSpace(nameof(userId));
            messageId.ThrowIfNullOrWhiteSpace(nameof(messageId));

            Logger.Debug("Method: {@MethodName}", "DeleteAsync");
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "messageId", messageId);

            await _graphProvider.GraphClient.Users[userId].Messages[messageId].Request().DeleteAsync(token ?? CancellationToken.None);
        }

        /// <summary>
        /// Adds an open extension, built from originalMessageId, to the message. Unlike the other
        /// public methods, it does not check its arguments first.
        /// </summary>
        public async Task SetAdditionalDataAsync(string msUserId, string messageId, string originalMessageId)
        {
            var extension = CreateAdditionalExtension(originalMessageId);
            await _graphProvider.GraphClient.Users[msUserId].Messages[messageId].Extensions.Request().AddAsync(extension);
        }

        public async IAsyncEnumerable<MessageItem> GetIncrementalChangesInTheMessagesInMailFolderAsync(string userId, string mailFolderId, SynchronizationToken synchronizationToken, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Shared across all pages, so a message ID repeated on a later page is skipped as
            // well.
            HashSet<string> seenMessages = new HashSet<string>();
            
            userId.ThrowIfNullOrWhiteSpace(nameof(userId));
            mailFolderId.ThrowIfNullOrWhiteSpace(nameof(mailFolderId));

            Logger.Debug("Method: {@MethodName}", "GetIncrementalChangesInTheMessagesInMailFolderAsync");
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "mailFolderId", mailFolderId);
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "synchronizationToken", synchronizationToken);

            // Limits the delta response to the fields that MapMessageToMessageItem reads.
            List<Option> options = new List<Option>
            {
                new QueryOption("$select", "id,createdDateTime,lastModifiedDateTime,changeKey,parentFolderId,receivedDateTime,sentDateTime,from,toRecipients,ccRecipients,bccRecipients,subject,hasAttachments")
            };

            // The token is used only if it is non-null, set, and accepted by a probe request.
            // Otherwise the delta query runs without it, so Graph starts a fresh enumeration of
            // the folder instead of returning only changes.
            if (synchronizationToken != null && synchronizationToken.IsSet && await IsTokenValidAsync(userId, mailFolderId, synchronizationToken))
            {
                SynchronizationToken = synchronizationToken;

                // GetQueryOption may return null, in which case the request carries only the
                // $select option.
                var tokenQueryOption = GetQueryOption(SynchronizationToken);
                if (tokenQueryOption != null)
                    options.Add(tokenQueryOption);
            }

            IMessageDeltaCollectionPage? page = null;
            try
            {
                TransferTimeHandler.Start();
                page = await _graphProvider.GraphClient.Users[userId].MailFolders[mailFolderId].Messages.Delta().Request(options).GetAsync(cancellationToken);
            }
            finally
            {
                TransferTimeHandler.Stop();
            }

            // Assumes the first request returned a page. A duplicate ID is logged and dropped, so
            // each message is yielded at most once.
            foreach (var message in page!.CurrentPage)
            {
                if (!seenMessages.Add(message.Id))
                {
                    Logger.WarningWithSource("Graph API returned a message more than once: {message}", nameof(MessageProvider), nameof(GetIncrementalChangesInTheMessagesInMailFolderAsync), message.Id);
                    continue;
                }

                yield return MapMessageToMessageItem(message);
            }

            // Follows next-page links until Graph stops sending one. Each fetch is timed on its
            // own by TransferTimeHandler.
            while (page.NextPageRequest != null)
            {
                // The token comes from the page just consumed and is set before the next one is
                // fetched. A consumer that stops partway through therefore leaves the property at
                // the last page whose items were all yielded.
                if (page.TrySetToken(out var nextToken))
                    SynchronizationToken = nextToken;

                try
                {
                    TransferTimeHandler.Start();
                    page = await page.NextPageRequest.GetAsync(cancellationToken);
                }
                finally
                {
                    TransferTimeHandler.Stop();
                }

                foreach (var message in page!.CurrentPage)
                {
                    if (!seenMessages.Add(message.Id))
                    {
                        Logger.WarningWithSource("Graph API returned a message more than once: {message}", nameof(MessageProvider), nameof(GetIncrementalChangesInTheMessagesInMailFolderAsync), message.Id);
                        continue;
                    }

                    yield return MapMessageToMessageItem(message);
                }   
            }

            // Stores the token from the final page. Because this is an iterator, the line runs
            // only when the consumer enumerates to completion.
            if (page != null && page.TrySetToken(out var finalToken))
                SynchronizationToken = finalToken;
        }

        /// <summary>
        /// Returns the raw MIME content of the message. The timer's Stop sits in finally, so it
        /// runs on both success and failure, and the attachment lookup in the catch block counts
        /// toward the transfer time.
        /// </summary>
        public async Task<byte[]> GetValueAsync(string userId, string messageId)
        {
            userId.ThrowIfNullOrWhiteSpace(nameof(userId));
            messageId.ThrowIfNullOrWhiteSpace(nameof(messageId));

            Logger.Debug("Method: {@MethodName}", "GetValueAsync");
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "userId", userId);
            Logger.Debug("Parameter: {@ParameterName}, value: {@ParameterValue}", "messageId", messageId);
            
            try
            {
                TransferTimeHandler.Start();
                return await _graphProvider.GraphClient.Users[userId].Messages[messageId].Value().Request().GetAsync();
            }
            catch (ServiceException e)
            {
                // Any error other than access denied is rethrown unchanged, with its original
                // stack trace.
                if (!e.IsMatch("ErrorAccessDenied"))
                    throw;

                var attachments = await GetAttachmentsInformationAsync(userId, messageId);
                // A message whose attachment list lacks this calendar stub keeps its original
                // access-denied error.
                if (!attachments.Any(a => a.Name == "not supported calendar message.ics"))
                    throw;

                // Access denied with the stub is reported as an unsupported attachment, letting
                // callers tell it apart from a plain failure.
                throw new AttachmentNotSupportedException();
            }
            finally
            {
                TransferTimeHandler.Stop();
            }
        }

        /// <summary>
        /// Requests run one after another, one per input ID, and results come back in input order
        /// with one entry per ID, duplicates included. The cancellation token is accepted but not
        /// passed on.
        /// </summary>
        public async Task<List<MessagesBytesResponse>> BatchGetMessagesMimeAsync(string userId, List<string> itemIds, CancellationToken cancellationToken)
        {
            List<MessagesBytesResponse> results = new List<MessagesBytesResponse>();
            
            foreach (var ewsItemId in itemIds)
            {
                // Graph needs its own ID format. The original EWS ID is kept as the key of each
                // result.
                var convertedId = EwsConverter.ConvertToGraphIdFormat(ewsItemId);
                try
                {
                    var messageMimeBytes = await GetValueAsync(userId, convertedId);
                    results.Add(new MessagesBytesResponse(ewsItemId, IsSuccess: true, NotFound: false, MimeConversionFailed: false, messageMimeBytes));
                }
                catch (ServiceException e) when (e.IsMatch("ErrorItemNotFound"))
                {
                    // A missing item becomes a NotFound entry rather than stopping the batch.
                    Logger.WarningWithSource("Object '{Id}' not found", nameof(MessageProvider), nameof(BatchGetMessagesMimeAsync), ewsItemId);
                    results.Add(new MessagesBytesResponse(ewsItemId, IsSuccess: false, NotFound: true, MimeConversionFailed: false, null));
                }
                catch (Exception e)
                {
                    // Every other failure, including AttachmentNotSupportedException, is recorded
                    // as a plain unsuccessful entry with MimeConversionFailed left false.
                    Logger.ErrorWithSource("Can't get message with id '{Id}'. ErrorMessage: '{ErrorMessage}'", nameof(MessageProvider), nameof(BatchGetMessagesMimeAsync), ewsItemId, e.Message);
                    results.Add(new MessagesBytesResponse(ewsItemId, IsSuccess: false, NotFound: false, MimeConversionFailed: false,null));
                }
            }
            
            return results;
        }

        #region Helpers

        /// <summary>
        /// Exchange Web Services API will throw ErrorAccess exception when retrieving a message mime if the message has an unsupported attachment type
        /// We need to get the attachment info so we can identify the message that caused the error
        /// </summary>
        public async Task<List<Attachment>> GetAttachmentsInformationAsync(string userId, string messageId)
        {
            // Stays empty when Graph returns no page, which gives the caller an empty list rather
            // than null.
            List<Attachment> attachments = new List<Attachment>();

            // Only Name, Size and IsInline are requested. GetValueAsync needs just the name.
            var attachmentCollectionPage = await _graphProvider.GraphClient.Users[userId].Messages[messageId].Attachments.Request()
                                                       .Select(s => new
                                                       {
                                                           s.Name,
                                                           s.Size,
                                                           s.IsInline
                                                       }).GetAsync();
            if (attachmentCollectionPage == null)
                return attachments;

            foreach (var attachment in attachmentCollectionPage.CurrentPage)
            {
                if (attachment == null)
                    continue;

                // Attachments whose IsInline is unknown are skipped, and so are inline ones. Only
                // attachments explicitly marked as not inline are kept.
                if (attachment.IsInline == null)
                    continue;

                if (attachment.IsInline == true)
                    continue;

                attachments.Add(attachment);
            }

            // When a next-page fetch returns null, the continue goes back to this condition. The
            // null-conditional then ends the loop, because the page variable is now null.
            while (attachmentCollectionPage?.NextPageRequest != null)
            {
                attachmentCollectionPage = await attachmentCollectionPage.NextPageRequest.GetAsync();
                if (attachmentCollectionPage == null)
                    continue;

                foreach (var attachment in attachmentCollectionPage.CurrentPage)
                {
                    if (attachment == null)
                        continue;

                    if (attachment.IsInline == null)
                        continue;

                    if (attachment.IsInline == true)
                        continue;
                    attachments.Add(attachment);
                }
            }

            return attachments;
        }

        /// <summary>
        /// Probes the token with a delta request and discards the response. Any exception makes the
        /// token invalid, and the value returned is used only as a yes or no.
        /// </summary>
        private async Task<bool> IsTokenValidAsync(string userId, string mailFolderId, SynchronizationToken token, bool canRetry = true)
        {
            Logger.Debug("Method: {@MethodName}", "IsTokenValidAsync");

            var isValid = true;
            try
            {
                List<Option> options = new List<Option>();
                var tokenQueryOption = GetQueryOption(token);
                if (tokenQueryOption != null)
                    options.Add(tokenQueryOption);

                await _graphProvider.GraphClient.Users[userId].MailFolders[mailFolderId].Messages.Delta().Request(options).GetAsync();
            }
            catch (Exception e)
            {
                isValid = false;
                // Matches on the inner exception. If the inner exception is neither of the two
                // types, nothing is logged and the result stays false.
                switch (e.InnerException)
                {
                    case ServiceException se:
                        if (se.IsMatch("SyncStateNotFound"))
                        {
                            Logger.ErrorWithSource(se, "synchronization token expired", nameof(MessageProvider), nameof(IsTokenValidAsync));
                        }
                        else
                        {
                            Logger.ErrorWithSource(se, "has thrown exception", nameof(MessageProvider), nameof(IsTokenValidAsync));
                        }
                        break;
                    
                    case ServerBusyException sbe:
                        Logger.ErrorWithSource(sbe, "Waiting to server for about {time}", nameof(MessageProvider), nameof(IsTokenValidAsync), sbe.BackOffMilliseconds);
                        // Blocks the current thread for the server's back-off period before the
                        // retry.
                        Thread.Sleep(TimeSpan.FromMilliseconds(sbe.BackOffMilliseconds));
                        // Retries only once: the nested call passes canRetry false. For example,
                        // if the server is busy twice, the second busy response logs, sleeps and
                        // returns false.
                        if (canRetry)
                        {
                            isValid = await IsTokenValidAsync(userId, mailFolderId, token, canRetry:false);
                        }
                        break;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Builds the EWS-facing item from a delta entry. Deleted entries carry only an ID, so they
        /// get a reduced item.
        /// </summary>
        private static MessageItem MapMessageToMessageItem(Message message)
        {
            // Assumes every delta entry has an Id. Both the live and the deleted shapes convert
            // it.
            var itemId = EwsConverter.ConvertToEwsIdFormat(message.Id!);
            // In a delta response, Graph marks removed messages with an "@removed" key in
            // AdditionalData.
            var isDeletedMessage = message.AdditionalData != null && message.AdditionalData.ContainsKey("@removed");

            if (!isDeletedMessage)
            {
                // Missing dates stay null, except LastModifiedTime, which falls back to the
                // current UTC time. HasAttachments falls back to false. The recipient lists are
                // expected to be present, because the $select requests them.
                return new MessageItem
                {
                    AdditionalData = new Dictionary<string, object?>(),
                    Id = itemId,
                    ParentFolderId = EwsConverter.ConvertToEwsIdFormat(message.ParentFolderId),
                    LastModifiedTime = message.LastModifiedDateTime?.UtcDateTime ?? DateTime.UtcNow,
                    HasAttachments = message.HasAttachments ?? false,
                    DateTimeCreated = message.CreatedDateTime?.UtcDateTime,
                    DateTimeReceived = message.ReceivedDateTime?.UtcDateTime,
                    DateTimeSent = message.SentDateTime?.UtcDateTime,
                    Subject = message.Subject,
                    From = message.From?.EmailAddress?.Address,
                    To = message.ToRecipients.Select((s)=>s.EmailAddress.Address).ToList(),
                    Cc = message.CcRecipients.Select((s)=>s.EmailAddress.Address).ToList(),
                    Bcc = message.BccRecipients.Select((s)=>s.EmailAddress.Address).ToList(),
                    IsDeleted = isDeletedMessage
                };          
            }

            // The deleted shape sets only the ID, an empty parent folder and IsDeleted true. Its
            // other fields keep MessageItem's defaults.
            return new MessageItem
            {
                AdditionalData = new Dictionary<string, object?>(),
                Id = itemId, // <-- Graph IDs starts with "AAMk", have to convert to EWS before returning to Selridor
                ParentFolderId = string.Empty,
                IsDeleted = isDeletedMessage
            };
        }

        #endregion
    }
}
