/*
 * Describes one mailbox folder: its parent links, child and item counts, and folder class type.
 */
namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;

public record MailboxFolder(
	string Id,
	string DisplayName,
	string ParentFolderId,
	bool IsHidden,
	string ParentMailboxUrl,
	int ChildFolderCount,
	int TotalItemCount,
	string Type);
