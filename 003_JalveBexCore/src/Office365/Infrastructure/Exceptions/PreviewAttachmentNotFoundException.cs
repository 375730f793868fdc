/*
 * Wraps an attachment download failure and names the message and the attachment in its text.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class PreviewAttachmentNotFoundException : Exception
{
    public readonly string FailedItemId;
    public PreviewAttachmentNotFoundException(string messageId, string attachmentId, string attachmentName, Exception exception)
        : base($"Failed to download attachment with id: '{attachmentId}' and name: '{attachmentName}' for message id: '{messageId}'", exception)
    {
        // The two ids are joined with no separator, so message 'm1' and attachment 'a2' give
        // 'm1a2'.
        FailedItemId = messageId + attachmentId;
    }
}
