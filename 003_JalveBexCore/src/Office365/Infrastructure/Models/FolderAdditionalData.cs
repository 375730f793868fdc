namespace JalveBex.Core.Office365.Infrastructure.Models;

/// <summary>
/// A mail folder as the mailbox backup places it: its id, its parent's id (both in the EWS form),
/// its name, how many folders it holds and what else is known of it.
/// </summary>
public class FolderAdditionalData
{
    public string Id { get; set; }

    public string? ParentFolderId { get; set; }

    public string DisplayName { get; set; }

    public long ChildFolderCount { get; set; }

    public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
}
