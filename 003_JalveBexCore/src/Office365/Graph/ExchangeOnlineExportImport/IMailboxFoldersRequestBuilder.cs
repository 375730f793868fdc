/*
 * Builder contract whose Request call yields the folder-list request for its own URL.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface IMailboxFoldersRequestBuilder : IBaseRequestBuilder
{
	IMailboxFoldersRequest Request();
}
