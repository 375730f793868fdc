/*
 * Adds the "folders" segment to a mailbox builder's URL and reuses its client, so Request()
 * targets that mailbox's folder collection.
 */
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class MailboxFoldersRequestBuilder : BaseRequestBuilder, IMailboxFoldersRequestBuilder
{
	public MailboxFoldersRequestBuilder(IMailboxRequestBuilder builder)
		: base(builder.AppendSegmentToRequestUrl("folders"), builder.Client)
	{
	}

	public IMailboxFoldersRequest Request()
	{
		return new MailboxFoldersRequest(this);
	}
}
