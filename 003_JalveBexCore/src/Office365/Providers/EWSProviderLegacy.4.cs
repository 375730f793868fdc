/*
 * Two private async streams bind a batch of Exchange item IDs with one Exchange Web Services call
 * and hand back results one at a time as the caller iterates. The first returns the unique IDs of
 * items that bind successfully and logs failures other than item-not-found. The second requests
 * first-class properties plus MIME content. It can parse Teams content to drop some channel types,
 * and it wraps each mail as a DetailsBackupMessage. Both refresh the token before calling the
 * service, and when the batch's overall result is not Success they yield nothing and only log
 * per-item errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Logging;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.Exceptions;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.DTO.Teams.Chat;
using JalveBex.Core.Office365.DTO.Teams.Reactions;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Converters;
using Microsoft.Exchange.WebServices.Data;
using EmailMessage = Microsoft.Exchange.WebServices.Data.EmailMessage;

namespace JalveBex.Core.Office365.Providers
{
    public partial class EWSProviderLegacy : IEWSProviderLegacy
    {
        /// <summary>
        /// Only the Id property is requested, so the response carries no other item data and the
        /// result is the list of IDs that could be bound.
        /// </summary>
        private async IAsyncEnumerable<string> BatchDeleteItemsAsync(List<ItemId> itemIds)
        {
            RefreshTokenIfExpired();
            var batchDeleteResult = await _exchangeService.BindToItems(itemIds, new PropertySet(ItemSchema.Id));
            // OverallResult is Success only when every item response succeeded, so one failed item
            // sends the whole batch to the logging branch and no IDs are yielded, even for items
            // that were found.
            if (batchDeleteResult.OverallResult == ServiceResult.Success)
            {
                foreach (var item in batchDeleteResult)
                {
                    var itemId = item.Item.Id;
                    yield return itemId.UniqueId;
                }
            }
            else
            {
                // Responses are paired with the requested IDs by position, which relies on the
                // service answering in request order; items that no longer exist are filtered out
                // so they are not logged as errors.
                var errorsData = batchDeleteResult.Zip(itemIds, (item, id) => (item, id)).Where(d => d.item.ErrorCode != ServiceError.ErrorItemNotFound);
                foreach ((GetItemResponse item, ItemId id) in errorsData)
                {
                    var itemId = id.UniqueId;
                    Logger.Error("Can't get email {EmailId}. Error Code: {ErrorCode}. Error Message: {ErrorMsg}", itemId, item.ErrorCode, item.ErrorMessage);
                }
            }
        }

        private async IAsyncEnumerable<DetailsBackupMessage> BatchGetMessagePropertiesAsync(string folderId, List<ItemId> itemIds, bool isTeams, TeamSource teamSource,
            Action<TimeSpan> onThrottling, CancellationToken cancellationToken = default)
        {
            RefreshTokenIfExpired();

            // The helper is disposed only when the enumeration finishes or is abandoned, because
            // await using in an iterator lives for the whole stream.
            await using var hangHelper = new DebugHelper.HangHelper(Logger, "EWSProvider", $"BatchGetMessageProperties({folderId})");

            ServiceResponseCollection<GetItemResponse> batchGetItemsResponse;
            // Start and Stop bracket only the service call, and the finally block stops the helper
            // even when the call throws or is cancelled.
            hangHelper.Start();
            try
            {
                batchGetItemsResponse = await CatchEwsThrottlingAsync(() =>
                {
                    var getProps = new PropertySet(BasePropertySet.FirstClassProperties);
                    // The Teams extended property and the MIME content are added to first-class
                    // properties because the MIME content is what TeamsConverter parses further
                    // down.
                    getProps.Add(ExtendedPropertyDefinitions.TeamsMeetingExRT);
                    getProps.Add(ItemSchema.MimeContent);

                    // Each ItemId is rebuilt from its UniqueId alone, so any change key on the
                    // input IDs is not sent with the request.
                    var batchGetItemsRequest = _exchangeService.BindToItems(itemIds.Select(i => { return new ItemId(i.UniqueId); }), getProps, cancellationToken);

                    return batchGetItemsRequest;
                }, onThrottling, cancellationToken);
            }
            finally
            {
                hangHelper.Stop();
            }

            if (batchGetItemsResponse.OverallResult == ServiceResult.Success)
            {
                foreach (var item in batchGetItemsResponse)
                {
                    var itemType = item.Item.GetType().Name;
                    // Items of other types are logged with their runtime type name and skipped, so
                    // the stream can yield fewer messages than IDs requested.
                    if (item.Item is not EmailMessage message)
                    {
                        Logger.Warning("Message {UniqueId} is not a EmailMessage type but is a {MessageCalendarMethod}", item.Item.Id.UniqueId, itemType);
                        continue;
                    }

                    DetailsBackupMessage message1;
                    try
                    {
                        var teamsEmail = default(TeamsEmail?);

                        if (isTeams)
                        {
                            teamsEmail = await TeamsConverter.ConvertAsync(message.MimeContent.Content);
                            if (teamsEmail != null)
                            {
                                teamsEmail.ExternalApi = ExternalApiType.EWS;
                            }

                            // Meeting items are always dropped, space items only when the source
                            // is Chat, and chat items only when the source is Undefined; if
                            // conversion returned null every comparison is false, so the mail is
                            // kept with no Team data.
                            if (teamsEmail?.ChannelType == "meeting" ||
                                ((teamSource == TeamSource.Chat && teamsEmail?.ChannelType == "space") ||
                                 (teamSource == TeamSource.Undefined && teamsEmail?.ChannelType == "chat")))
                            {
                                continue;
                            }
                        }

                        var emailMessage = new JalveBex.Core.Office365.DTO.EWS.EmailMessage
                        {
                            Id = message.Id,
                            ParentFolderId = message.ParentFolderId.UniqueId,
                            DateTimeSent = TryGetEmailProperty<DateTime>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.DateTimeSent)),
                            DateTimeReceived = TryGetEmailProperty<DateTime>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.DateTimeReceived)),
                            LastModifiedTime = TryGetEmailProperty<DateTime>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.LastModifiedTime)),
                            From = TryGetEmailProperty<EmailAddress>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.From)),
                            ToRecipients = TryGetEmailProperty<EmailAddressCollection>(message,
                                    nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.ToRecipients))
                                ?.Select(s => s.Address).ToList(),
                            CcRecipients = TryGetEmailProperty<EmailAddressCollection>(message,
                                    nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.CcRecipients))
                                ?.Select(s => s.Address).ToList(),
                            BccRecipients = TryGetEmailProperty<EmailAddressCollection>(message,
                                    nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.BccRecipients))
                                ?.Select(s => s.Address).ToList(),
                            Subject = TryGetEmailProperty<string>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.Subject)),
                            Size = TryGetEmailProperty<int>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.Size)),
                            HasAttachments = TryGetEmailProperty<bool>(message, nameof(JalveBex.Core.Office365.DTO.EWS.EmailMessage.HasAttachments))
                        };

                        // itemType carries the runtime type name, which is always EmailMessage or
                        // a subtype here because other types were skipped above.
                        message1 = new DetailsBackupMessage(emailMessage, Office365ChangeType.None, Team: teamsEmail, MessageType: itemType);
                    }
                    catch (Exception ex)
                    {
                        Logger.WarningWithSource(ex, "Can't get message properties", "EWSProvider", "BatchGetMessageProperties");
                        // A conversion failure is recorded against the item's unique ID, and a
                        // minimal message is still yielded with the requested folderId as parent
                        // and the exception as Reason, so the caller sees the item instead of
                        // losing it.
                        _featureHelper.ErrorHandler.SetError(item.Item.Id.UniqueId, ex);

                        message1 = new DetailsBackupMessage(new JalveBex.Core.Office365.DTO.EWS.EmailMessage
                        {
                            Id = item.Item.Id,
                            ParentFolderId = folderId
                        }, Office365ChangeType.None, Reason: ex);
                    }

                    // The null-conditional keeps the debug log from throwing when an item has no
                    // Id.
                    Logger.DebugWithSource("Process object with Id: {Id}", "EWSProvider", "BatchGetMessageProperties", message1.EmailMessage.Id?.UniqueId ?? string.Empty);
                    yield return message1;
                }
            }
            else
            {
                // Unlike the ID-only path, every response is logged here, including items that
                // were not found.
                var errorsData = batchGetItemsResponse.Zip(itemIds, (item, id) => (item, id));
                foreach ((GetItemResponse item, ItemId id) in errorsData)
                {
                    var itemId = id.UniqueId;
                    Logger.Error("Can't get email {UniqueId}. Error Code: {ErrorCode}. Error Message: {ErrorMessage}", itemId, item.ErrorCode, item.ErrorMessage);
                }
            }
        }
    }
}
