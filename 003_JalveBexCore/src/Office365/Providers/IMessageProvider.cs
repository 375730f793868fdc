using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers
{
    public interface IMessageProvider : IDisposable
	{
        /// <summary>
        /// Delta state kept after the last incremental message read.
        /// </summary>
        public SynchronizationToken SynchronizationToken { get; }

        /// <summary>
        /// Delete a message.
        /// </summary>
        /// <param name="userId">User id to perform this operation.</param>
        /// <param name="messageId">Id of the message.</param>
        Task DeleteAsync(string userId, string messageId, CancellationToken? token);

        /// <summary>
        /// Set additional Data in different attributes for message
        /// </summary>
        Task SetAdditionalDataAsync(string msUserId, string messageId, string originalMessageId);

        /// <summary>
        /// Yields only messages changed since the given token, so a null or stale token decides how
        /// much is read again.
        /// </summary>
        IAsyncEnumerable<MessageItem> GetIncrementalChangesInTheMessagesInMailFolderAsync(string userId,
            string mailFolderId, SynchronizationToken synchronizationToken, CancellationToken cancellationToken);

        Task<byte[]> GetValueAsync(string userId, string messageId);

        Task<List<Attachment>> GetAttachmentsInformationAsync(string userId, string messageId);
        /// <summary>
        /// Fetches the MIME content of several messages in one batch; the result holds one entry
        /// per response.
        /// </summary>
        Task<List<MessagesBytesResponse>> BatchGetMessagesMimeAsync(string userId, List<string> itemIds, CancellationToken cancellationToken);
    }
}
