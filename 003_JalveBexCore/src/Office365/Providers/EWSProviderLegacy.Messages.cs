/*
 * Reads and changes one user's mailbox over Exchange Web Services. It fetches a message's MIME
 * bytes, pages through child folders and message ids, creates folders, hard-deletes items, and
 * batch-fetches ids or MIME content, falling back to per-item requests when a batch fails. Each
 * public method first swaps in a fresh OAuth token if the current one has expired. Most server
 * calls then go through CatchEwsThrottlingAsync, which retries busy and request errors with a
 * back-off and holds other callers on the shared _throttlingSemaphore while it waits. The batch
 * methods report per-item failures by logging and skipping, or with flagged MessagesBytesResponse
 * records, instead of throwing.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using JalveBex.Core.Data;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.AzureAuth;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using Microsoft.Exchange.WebServices.Data;
using Serilog;

namespace JalveBex.Core.Office365.Providers
{
    public partial class EWSProviderLegacy : IEWSProviderLegacy
    {
        /// <summary>
        /// Returns the raw MIME bytes of one message. It returns an empty array when binding fails
        /// with an XmlException or with an error message containing IncorrectMessageError, and it
        /// throws when the server returns the item without MIME content.
        /// </summary>
        public async Task<byte[]> GetMessageValueAsync(string messageId, Action<TimeSpan> onThrottling, CancellationToken cancellationToken)
        {
            try
            {
                // The token is checked only once, before the bind, so a long throttling back-off
                // inside the bind still uses the credentials set here.
                RefreshTokenIfExpired();

                // Disposed asynchronously when the outer try exits; the inner try and finally pair
                // Start and Stop around the server call alone.
                await using var hangHelper = new JalveBex.Core.Infrastructure.Helpers.DebugHelper.HangHelper(Logger, "EWSProvider", $"GetMessageValueAsync({messageId})");
                EmailMessage emailMessage;
                try
                {
                    hangHelper.Start();
                    _featureHelper.Logger.DebugWithSource("Process start object with Id: '{Id}'", "EWSProvider", nameof(GetMessageValueAsync), messageId);
                    // Only MimeContent is requested, so no other message property is loaded on the
                    // returned object.
                    emailMessage = await CatchEwsThrottlingAsync(
                        () => EmailMessage.Bind(_exchangeService, messageId, new PropertySet(ItemSchema.MimeContent)),
                        onThrottling,
                        cancellationToken);

                    _featureHelper.Logger.DebugWithSource("Process finish object with Id: '{Id}'", "EWSProvider", nameof(GetMessageValueAsync), messageId);
                }
                finally
                {
                    hangHelper.Stop();
                }

                // The null-conditional chain covers a null message, a null MimeContent and null
                // content bytes alike. All three end in the same exception, which the filtered
                // catch below does not swallow unless its message happens to match
                // IncorrectMessageError.
                if (emailMessage?.MimeContent?.Content == null)
                {
                    throw new InvalidOperationException("Missing mime content");
                }

                return emailMessage.MimeContent.Content;
            }
            catch (Exception e) when (e is XmlException || e.Message.Contains(IncorrectMessageError))
            {
                // The caller can't tell a failed bind from an empty message by the return value
                // alone, because both give a zero-length array.
                Logger.Warning("Can't bind email '{UniqueId}'. Error Message: {Message}", messageId, e.Message);
                return [];
            }
            finally
            {
                // Runs on every exit, including success, the empty-array return and any exception
                // that propagates, so a full blocking collection follows each call.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Streams the direct child folders of a folder page by page, attaching a sort priority to
        /// the folders that match a well-known folder.
        /// </summary>
        public async IAsyncEnumerable<Folder> GetChildrenFoldersAsync(string folderId)
        {
            RefreshTokenIfExpired();
            PropertySet propertyset = new PropertySet(FolderSchema.DisplayName);
            FindFoldersResults findFoldersResults;
            int offset = 0;

            // GetKnownFolder in a catch is not equal with all other situation
            IDictionary<WellKnownFolderName, (string id, string displayName, ushort? sortPriority)> wellKnownFolders = await this.CatchEwsThrottlingAsync(GetWellKnownFoldersAsync);
            do
            {
                // Each page asks for AppConfig.CountPerPage folders from the current offset. For
                // example, with 100 per page and 250 child folders, the requests start at 0, 100
                // and 200, and the third reply has MoreAvailable false.
                findFoldersResults = await this.CatchEwsThrottlingAsync(() => _exchangeService.FindFolders(folderId, new FolderView(AppConfig.CountPerPage, offset) { PropertySet = propertyset }));
                foreach (Folder folder in findFoldersResults.Folders)
                {
                    // Matches by unique id against the map built once before paging, so folders
                    // that aren't well-known get no custom property.
                    ushort? displayNameSortingIndex = wellKnownFolders.GetWellKnownFolderSortPriority(folder.Id.UniqueId);
                    if (displayNameSortingIndex != null)
                    {
                        folder.SetCustomProperty(WellKnownFolderSortDataDefinition.PropertyDefinition, displayNameSortingIndex.Value);
                    }

                    yield return folder;
                }

                // The offset advances by the number actually returned, not by the page size, so a
                // short page still moves to the next unread position.
                offset += findFoldersResults.Folders.Count;
            }
            while (findFoldersResults.MoreAvailable);
        }

        /// <summary>
        /// Creates a mail folder under the given parent and returns it after the server has saved
        /// it. This call isn't wrapped in throttling retries.
        /// </summary>
        public async Task<Folder> CreateFolderAsync(string parentFolderId, string displayName)
        {
            RefreshTokenIfExpired();

            // IPF.Note is the Exchange folder class for mail folders, so clients show the new
            // folder as one holding messages.
            Folder folder = new Folder(_exchangeService)
            {
                DisplayName = displayName,
                FolderClass = "IPF.Note"
            };

            await folder.Save(new FolderId(parentFolderId));

            return folder;
        }

        /// <summary>
        /// Binds the item and then deletes it permanently, which takes two round trips and no
        /// throttling retries; a bad id fails at the bind.
        /// </summary>
        public async Task DeleteMessageAsync(string itemId)
        {
            RefreshTokenIfExpired();

            Item item = await Item.Bind(_exchangeService, itemId);
            // HardDelete removes the item outright instead of moving it to Deleted Items.
            await item.Delete(DeleteMode.HardDelete);
        }

        /// <summary>
        /// Streams the unique ids of the messages in a folder, requesting AppConfig.CountPerPage
        /// items per request.
        /// </summary>
        public async IAsyncEnumerable<string> GetMessageIdsAsync(string parentFolderId)
        {
            RefreshTokenIfExpired();

            // IdOnly keeps each response to item ids, since nothing else is yielded.
            PropertySet propertySet = new PropertySet(BasePropertySet.IdOnly);
            const int offset = 0;
            bool moreAvailable;
            do
            {
                Logger.DebugWithSource("Request folder: '{Id}'", nameof(EWSProviderLegacy), nameof(GetMessageIdsAsync), parentFolderId);
                var resultSet = await this.CatchEwsThrottlingAsync(() => _exchangeService.FindItems(
                    parentFolderId,
                    new ItemView(AppConfig.CountPerPage, offset)
                    {
                        PropertySet = propertySet
                    }));

                Logger.DebugWithSource("Request folder completed: '{Id}'", nameof(EWSProviderLegacy), nameof(GetMessageIdsAsync), parentFolderId);
                // Saved before the items are yielded, so the loop condition doesn't depend on
                // whether the consumer stops partway through the page.
                moreAvailable = resultSet.MoreAvailable;
                foreach (Item item in resultSet)
                {
                    Logger.DebugWithSource("Email: '{FolderId}' '{Id}'", nameof(EWSProviderLegacy), nameof(GetMessageIdsAsync), parentFolderId, item.Id.UniqueId);
                    yield return item.Id.UniqueId;
                }
            }
            // It will enumerate until there is no more messages in the folder
            while (moreAvailable);
            {
                // This block sits after the do-while and runs once, after the last page, when the
                // enumeration is read to the end.
                Logger.DebugWithSource("Folder finished successfully: '{Id}'", nameof(EWSProviderLegacy), nameof(GetMessageIdsAsync), parentFolderId);
            }
        }

        /// <summary>
        /// <para>Gets base information about object for batch object id. This function will handle errors inside the object response and will return just proper objects</para>
        /// <para>Batch request is limited from Microsoft, this function will help to skip not found object</para>
        /// </summary>
        /// <param name="itemIds"></param>
        /// <returns>
        ///     IAsyncEnumerable of message ids
        /// </returns>
        public async IAsyncEnumerable<string> BatchGetMessageIds(List<ItemId> itemIds)
        {
            // Yields only the ids of items the server returned successfully, in response order.
            // Ids that are missing, broken or failed are logged and dropped, so the output can be
            // shorter than the input.
            RefreshTokenIfExpired();
            // https://docs.microsoft.com/en-us/exchange/client-developer/exchange-web-services/how-to-get-properties-on-multiple-exchange-items-using-ews-in-exchange
            ServiceResponseCollection<GetItemResponse> getItemResponses;
            try
            {
                // BindToItems already retries item by item on an XmlException; the catch below
                // handles one that still escapes, for example from its second batch call.
                getItemResponses = await this.CatchEwsThrottlingAsync(() => BindToItems(itemIds));
            }
            catch (XmlException)
            {
                // We know about a possibility to hung on a very bad messages
                // We need get ids for messages one by one, skip broken ones and send request for others
                List<ItemId> itemsToBind = [];
                // Binds each id separately so that one unreadable message fails alone; only ids
                // that bind go into the next batch.
                foreach (ItemId itemId in itemIds)
                {
                    try
                    {
                        var item = await Item.Bind(_exchangeService, itemId, new PropertySet(
                            EmailMessageSchema.From,
                            EmailMessageSchema.ToRecipients,
                            EmailMessageSchema.CcRecipients,
                            EmailMessageSchema.BccRecipients,
                            ItemSchema.Subject,
                            ItemSchema.DateTimeSent,
                            ItemSchema.DisplayTo,
                            ItemSchema.ParentFolderId,
                            ItemSchema.HasAttachments,
                            ItemSchema.Id,
                            ItemSchema.DateTimeReceived,
                            ItemSchema.LastModifiedTime));
                        {
                            itemsToBind.Add(item.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Can't bind email {UniqueId}. Error Message: {Message}", itemId.UniqueId, e.Message);
                    }
                }

                // This second batch call runs without throttling retries, and any exception from
                // it goes straight to the caller.
                getItemResponses = await BindToItems(itemsToBind);
            }

            foreach (GetItemResponse getItemResponse in getItemResponses)
            {
                // The id is read before the result is checked. A failed response may carry no
                // item, and then the id is empty.
                string messageId = getItemResponse.Item?.Id?.UniqueId ?? string.Empty;
                // Every non-success response is logged by error code and skipped with continue;
                // only success falls through to the yield.
                if (!getItemResponse.Result.Equals(ServiceResult.Success))
                {
                    switch (getItemResponse.ErrorCode)
                    {
                        // Can't find object, not existent in that folder, Soft deleted item
                        case ServiceError.ErrorItemNotFound:
                            Logger.WarningWithSource("Object '{Id}' not found", nameof(EWSProviderLegacy), nameof(BatchGetMessageIds), messageId);
                            continue;
                        case ServiceError.ErrorInternalServerError:
                            Logger.WarningWithSource("Object '{Id}' server error", nameof(EWSProviderLegacy), nameof(BatchGetMessageIds), messageId);
                            continue;
                        default:
                            Logger.WarningWithSource("Failed to process object '{Id}'. ErrorCode: {ErrorCode}, ErrorMessage: '{ErrorMessage}'", nameof(EWSProviderLegacy), nameof(BatchGetMessageIds), messageId, getItemResponse.ErrorCode, getItemResponse.ErrorMessage);

                            continue;
                    }
                }

                yield return messageId;
            }
        }

        /// <summary>
        /// Returns one MessagesBytesResponse per requested id. The second argument is true on
        /// success, the third is true for ErrorItemNotFound, the fourth is true for
        /// ErrorMimeContentConversionFailed, and content is set only on success.
        /// </summary>
        public async Task<List<MessagesBytesResponse>> BatchGetMessagesMimeAsync(List<string> itemIds, CancellationToken cancellationToken)
        {
            RefreshTokenIfExpired();
            // Ids are wrapped as they are, without checks; a malformed id shows up in its server
            // response or in the catch-all below.
            List<ItemId> itemsIdsObject = itemIds.Select(s => new ItemId(s)).ToList();

            ServiceResponseCollection<GetItemResponse> getItemResponses;
            try
            {
                getItemResponses = await this.CatchEwsThrottlingAsync(() => _exchangeService.BindToItems(itemsIdsObject, new PropertySet(ItemSchema.Id, ItemSchema.MimeContent)), cancellationToken: cancellationToken);
                // When OverallResult isn't Success, every id in the batch is fetched again one at
                // a time, including ids that succeeded in the batch.
                if (!getItemResponses.OverallResult.Equals(ServiceResult.Success))
                {
                    foreach (GetItemResponse getItemResponse in getItemResponses)
                    {
                        Logger.ErrorWithSource("Can't get message with id '{Id}' using batch request, Result: {Result}, Overall status: {OverallStatus}, ErrorCode: {ErrorCode}, ErrorMessage: '{ErrorMessage}'", "EWSProvider", nameof(BatchGetMessagesMimeAsync), getItemResponse.Item?.Id?.UniqueId ?? string.Empty, getItemResponse.Result, getItemResponses.OverallResult, getItemResponse.ErrorCode, getItemResponse.ErrorMessage);
                    }

                    Logger.WarningWithSource("Batch request is not success. Making individual requests", "EWSProvider", nameof(BatchGetMessagesMimeAsync));
                    // This makes every single request to get data for every single message
                    return await itemsIdsObject.ToAsyncEnumerable().SelectAwait(async (itemId) =>
                    {
                        // SelectAwait awaits each request before it starts the next, so the
                        // fallback is sequential, and each single request gets its own throttling
                        // retries.
                        ServiceResponseCollection<GetItemResponse> getItemResponse = await this.CatchEwsThrottlingAsync(() => _exchangeService.BindToItems(
                            [itemId],
                            new PropertySet(ItemSchema.Id, ItemSchema.MimeContent)
                        ), cancellationToken: cancellationToken);
                        GetItemResponse? getItem = getItemResponse.FirstOrDefault();
                        // A missing response with a failed overall result is logged with the
                        // overall status; a missing response otherwise is logged below as a
                        // missing result. Both return all flags false.
                        if (getItem == null && !getItemResponse.OverallResult.Equals(ServiceResult.Success))
                        {
                            Logger.ErrorWithSource("Can't get message with Id '{Id}' using individual request, Overall status: {OverallStatus}, ErrorCode: {ErrorCode}, ErrorMessage: '{ErrorMessage}'", "EWSProvider", nameof(BatchGetMessagesMimeAsync), itemId.UniqueId, getItemResponse.OverallResult, getItemResponse.FirstOrDefault()?.ErrorCode ?? ServiceError.NoError, getItemResponse.FirstOrDefault()?.ErrorMessage ?? string.Empty);

                            return new MessagesBytesResponse(itemId.UniqueId, false, false, false, null);
                        }

                        if (getItem == null)
                        {
                            Logger.ErrorWithSource("Missing result for message with Id '{Id}'", "EWSProvider", nameof(BatchGetMessagesMimeAsync), itemId.UniqueId);
                            return new MessagesBytesResponse(itemId.UniqueId, false, false, false, null);
                        }

                        // Not found and MIME conversion failure get their own flags, so the caller
                        // can tell them apart from other errors, which return all flags false.
                        if (!getItem.Result.Equals(ServiceResult.Success))
                        {
                            if (getItem.ErrorCode == ServiceError.ErrorItemNotFound)
                            {
                                Logger.WarningWithSource("Object '{Id}' not found", "EWSProvider", nameof(BatchGetMessagesMimeAsync), itemId.UniqueId);
                                return new MessagesBytesResponse(itemId.UniqueId, false, true, false, null);
                            }

                            if (getItem.ErrorCode == ServiceError.ErrorMimeContentConversionFailed)
                            {
                                Logger.WarningWithSource("Object '{Id}' MIME conversion failed", "EWSProvider", nameof(BatchGetMessagesMimeAsync), itemId.UniqueId);
                                return new MessagesBytesResponse(itemId.UniqueId, false, false, true, null);
                            }

                            Logger.ErrorWithSource("Can't get message with Id '{Id}' using individual request, Status: {Status}, ErrorCode: {ErrorCode}, ErrorMessage: '{ErrorMessage}'", "EWSProvider", nameof(BatchGetMessagesMimeAsync), itemId.UniqueId, getItem.Result, getItem.ErrorCode, getItem.ErrorMessage);
                            return new MessagesBytesResponse(itemId.UniqueId, false, false, false, null);
                        }

                        return new MessagesBytesResponse(itemId.UniqueId, true, false, false, getItem.Item.MimeContent.Content);
                    }).ToListAsync(cancellationToken: cancellationToken);
                }

                // Batch path: the responses are mapped in server order to the same flag layout as
                // the per-item fallback.
                return getItemResponses.Select(s =>
                {
                    if (!s.Result.Equals(ServiceResult.Success))
                    {
                        switch (s.ErrorCode)
                        {
                            // Can't find object, not existent in that folder, Soft deleted item
                            case ServiceError.ErrorItemNotFound:
                                Logger.WarningWithSource("Object '{Id}' not found", "EWSProvider", nameof(BatchGetMessagesMimeAsync), s.Item.Id.UniqueId);
                                return new MessagesBytesResponse(s.Item.Id.UniqueId, false, true, false, null);
                            case ServiceError.ErrorMimeContentConversionFailed:
                                Logger.WarningWithSource("Object '{Id}' MIME conversion failed", "EWSProvider", nameof(BatchGetMessagesMimeAsync), s.Item.Id.UniqueId);
                                return new MessagesBytesResponse(s.Item.Id.UniqueId, false, false, true, null);
                            default:
                                Logger.ErrorWithSource("Can't get message with id '{Id}'. ErrorCode: {ErrorCode}, ErrorMessage: '{ErrorMessage}'", "EWSProvider", nameof(BatchGetMessagesMimeAsync), s.Item.Id.UniqueId, s.ErrorCode, s.ErrorMessage);
                                return new MessagesBytesResponse(s.Item.Id.UniqueId, false, false, false, null);
                        }
                    }

                    return new MessagesBytesResponse(s.Item.Id.UniqueId, true, false, false, s.Item.MimeContent.Content);
                }).ToList();
            }
            catch (XmlException e) when (e.HResult == TooLargeBatchObjectHResult)
            {
                // An exception thrown in a catch block isn't caught by the sibling catch below, so
                // this always reaches the caller instead of being turned into failed results.
                throw new TooLargeForBatchException();
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "Request thrown an error", "EWSProvider", nameof(BatchGetMessagesMimeAsync));
                // Any other failure, including one from the per-item fallback, marks every
                // requested id as failed with all flags false and no content.
                return itemIds.Select(s => new MessagesBytesResponse(s, false, false, false, null)).ToList();
            }
        }

        /// <summary>
        /// Batch-binds items with a fixed set of header properties. On an XmlException it binds
        /// each id alone with the same set, logs the ones that fail, and batch-binds only the
        /// survivors, so their responses are left out of the result.
        /// </summary>
        private async Task<ServiceResponseCollection<GetItemResponse>> BindToItems(IReadOnlyCollection<ItemId> itemIds)
        {
            PropertySet propertyDefinitions = new PropertySet(
                EmailMessageSchema.From,
                EmailMessageSchema.ToRecipients,
                EmailMessageSchema.CcRecipients,
                EmailMessageSchema.BccRecipients,
                ItemSchema.Subject,
                ItemSchema.DateTimeSent,
                ItemSchema.DisplayTo,
                ItemSchema.ParentFolderId,
                ItemSchema.HasAttachments,
                ItemSchema.Id,
                ItemSchema.DateTimeReceived,
                ItemSchema.LastModifiedTime
            );

            ServiceResponseCollection<GetItemResponse> response;
            try
            {
                // This call isn't wrapped in throttling retries here; BatchGetMessageIds wraps the
                // whole method instead.
                response = await _exchangeService.BindToItems(itemIds, propertyDefinitions);
            }
            catch (XmlException)
            {
                // We know about a possibility to hung on a very bad messages
                // We need get ids for messages one by one, skip broken ones and send request for others
                List<ItemId> itemsToBind = new List<ItemId>();
                foreach (ItemId itemId in itemIds)
                {
                    try
                    {
                        Item item = await Item.Bind(_exchangeService, itemId, propertyDefinitions);
                        {
                            itemsToBind.Add(item.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Can't bind email {UniqueId}. Error Message: {Message}", itemId.UniqueId, e.Message);
                    }
                }

                // itemsToBind holds ids taken from the bound items, so the retried batch contains
                // only ids the server has just accepted.
                response = await _exchangeService.BindToItems(itemsToBind, propertyDefinitions);
            }

            return response;
        }

        /// <summary>
        /// Builds the EWS client for the impersonated user, using a certificate-based OAuth token
        /// and a fixed service URL.
        /// </summary>
        private ExchangeService GetExchangeService()
        {
            // The four-argument CreateCustomTimeZone makes a zone with no adjustment rules, so
            // today's UTC offset applies to all dates. For example, if the process starts at UTC+2
            // in summer, winter times are still read as UTC+2.
            TimeZoneInfo localTz = TimeZoneInfo.CreateCustomTimeZone(TimeZoneInfo.Local.Id, TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now), TimeZoneInfo.Local.DisplayName, TimeZoneInfo.Local.StandardName);
            // Exchange online server only support Exchange2013+
            ExchangeService exchangeService = new ExchangeService(ExchangeVersion.Exchange2016, localTz)
            {
                Credentials = new OAuthCredentials(_certAuthenticationHelper.GetAuthenticationToken()),
                Url = new Uri(ExchangeUrl),
                ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _userEmailAddress),
                EnableScpLookup = false,
                HttpHeaders = { { "X-AnchorMailbox", _userEmailAddress } }
            };

            // Logs the zone id and description the service ended up with, which shows the fixed
            // offset in effect.
            _featureHelper.Logger.Debug("EWS TimeZone: {Id} {TimeZone}", exchangeService.TimeZone.Id, exchangeService.TimeZone.ToString());
            return exchangeService;
        }

        /// <summary>
        /// Called at the start of each public method. A streaming method checks only once, before
        /// its first request, so later pages reuse that token.
        /// </summary>
        private void RefreshTokenIfExpired()
        {
            // If token is going to be expired we're going to refresh it
            if (_certAuthenticationHelper.IsTokenExpired())
            {
                // Replaces the credentials on the shared service object, so every later request
                // from any method uses the new token.
                _exchangeService.Credentials = new OAuthCredentials(_certAuthenticationHelper.GetAuthenticationToken());
            }
        }

        /// <summary>
        /// Runs func and retries it after busy or request errors until AppConfig.Retries retries
        /// are used, so func runs at most Retries + 1 times. For example, with Retries = 3, the
        /// fourth failure rethrows. retryCount is shared by all three error kinds, so mixed errors
        /// use up the same budget.
        /// </summary>
        private async Task<TResult> CatchEwsThrottlingAsync<TResult>(Func<Task<TResult>> func, Action<TimeSpan>? onThrottling = null, CancellationToken cancellationToken = default)
        {
            int retryCount = 0;
            do
            {
                TimeSpan timeSpanBackOff;
                try
                {
                    // Every call waits here, so while one caller is backing off with the gate
                    // reset, other calls through this method wait before sending.
                    await _throttlingSemaphore.WaitAsync(cancellationToken);

                    return await func();
                }
                catch (ServerBusyException e)
                {
                    try
                    {
                        // Put to reset state to block other threads
                        _throttlingSemaphore.Reset();
                        // ServerBusyException is caught before the ServiceResponseException filter
                        // below, so the server's own back-off value is used instead of the fixed
                        // 10-second steps.
                        timeSpanBackOff = TimeSpan.FromMilliseconds(e.BackOffMilliseconds);
                        onThrottling?.Invoke(timeSpanBackOff);
                        // onThrottling has already been told about the delay before this check, so
                        // it is also called on the last attempt that rethrows.
                        if (++retryCount > AppConfig.Retries)
                        {
                            throw;
                        }

                        Logger.Warning("EWS throttling. Back off for {Time}. Retry: {Retry}", timeSpanBackOff, retryCount);

                        await Task.Delay(timeSpanBackOff, cancellationToken);
                    }
                    finally
                    {
                        // Other thread can continue work
                        _throttlingSemaphore.Set();
                    }
                }
                catch (ServiceResponseException e) when (e.ErrorCode == ServiceError.ErrorServerBusy)
                {
                    try
                    {
                        _throttlingSemaphore.Reset();
                        retryCount++;
                        // The delay grows by 10 seconds per retry: 10s, then 20s, then 30s.
                        timeSpanBackOff = TimeSpan.FromSeconds(retryCount * 10);
                        onThrottling?.Invoke(timeSpanBackOff);
                        if (retryCount > AppConfig.Retries)
                        {
                            throw;
                        }

                        Logger.Warning("EWS concurrency. Back off for {Time}. Retry: {Retry}", timeSpanBackOff, retryCount);

                        await Task.Delay(timeSpanBackOff, cancellationToken);
                    }
                    finally
                    {
                        _throttlingSemaphore.Set();
                    }
                }
                catch (ServiceRequestException e)
                {
                    try
                    {
                        _throttlingSemaphore.Reset();
                        retryCount++;
                        // The delay grows by one minute per retry: 1, then 2, then 3 minutes. This
                        // branch catches every ServiceRequestException, not only throttling.
                        timeSpanBackOff = TimeSpan.FromMinutes(retryCount);
                        onThrottling?.Invoke(timeSpanBackOff);
                        if (retryCount > AppConfig.Retries)
                        {
                            throw;
                        }

                        Logger.Warning("EWS error '{Message}'. Back off for {Time}. Retry: {Retry}", e.Message, timeSpanBackOff, retryCount);

                        await Task.Delay(timeSpanBackOff, cancellationToken);
                    }
                    finally
                    {
                        _throttlingSemaphore.Set();
                    }
                }
            } while (!cancellationToken.IsCancellationRequested);

            // Reached only when the token is cancelled between attempts without an exception from
            // the wait or the delay.
            throw new InvalidOperationException("This shouldn't be executed");
        }

        /// <summary>
        /// Reads a property of the message by name through reflection and returns default when it
        /// can't be read. A name with no matching property makes GetProperty return null, so the
        /// cast receives null.
        /// </summary>
        private T? TryGetEmailProperty<T>(EmailMessage email, string propertyName)
        {
            try
            {
                // An EWS getter that throws for a property that wasn't loaded arrives wrapped in
                // TargetInvocationException when called through reflection, so both exception
                // types are caught.
                return (T?)email.GetType().GetProperty(propertyName)?.GetValue(email);
            }
            catch (Exception e) when (e is ServiceObjectPropertyException or TargetInvocationException)
            {
                // The doubled braces leave {PropertyName} and {MessageId} as template holes, so
                // the interpolated string is still a structured log message.
                Logger.Warning($"Can't get message property '{{PropertyName}}' for message: '{{MessageId}}'", propertyName, email.Id.UniqueId);

                return default;
            }
        }

        /// <summary>
        /// Looks up eight well-known folders one by one and maps each folder name to its id,
        /// display name and sort priority. Folders that GetKnownFolderAsync returns as null are
        /// left out of the map.
        /// </summary>
        private async Task<IDictionary<WellKnownFolderName, (string id, string displayName, ushort? sortPriority)>> GetWellKnownFoldersAsync()
        {
            var wellKnownMailFolders = new Dictionary<WellKnownFolderName, (string id, string displayName, ushort? sortPriority)>();
            var wellKnownFolders = new List<WellKnownFolderName>
            {
                WellKnownFolderName.Inbox, WellKnownFolderName.Outbox, WellKnownFolderName.Drafts,
                WellKnownFolderName.SentItems, WellKnownFolderName.DeletedItems, WellKnownFolderName.JunkEmail,
                WellKnownFolderName.ArchiveDeletedItems, WellKnownFolderName.MyContacts
            };

            foreach (WellKnownFolderName wellKnowFolderName in wellKnownFolders)
            {
                // Requests run one after another, so building the map costs up to eight round
                // trips.
                Folder? folder = await GetKnownFolderAsync(wellKnowFolderName);
                if (folder == null)
                {
                    continue;
                }

                var sortPriority = WellKnownMailFolder.SortingPriority(wellKnowFolderName);
                // Add would throw on a repeated key; the list above holds eight distinct names, so
                // each key is added at most once.
                wellKnownMailFolders.Add(wellKnowFolderName, (folder.Id.UniqueId, folder.DisplayName, sortPriority));
            }

            return wellKnownMailFolders;
        }
    }
}
