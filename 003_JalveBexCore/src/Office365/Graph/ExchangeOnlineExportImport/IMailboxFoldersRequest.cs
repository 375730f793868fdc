/*
 * Contract for a Graph request that fetches a mailbox's folder list as a MailboxFolderCollection
 * and can be cancelled by token.
 */
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface IMailboxFoldersRequest : IBaseRequest
{
	Task<MailboxFolderCollection> GetAsync(CancellationToken cancellationToken);
}
