using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// The attachments of a user's items (<see cref="AttachmentProvider"/>: those of an event).
/// </summary>
public interface IAttachmentProvider : IProviderBase<Attachment>
{
}
