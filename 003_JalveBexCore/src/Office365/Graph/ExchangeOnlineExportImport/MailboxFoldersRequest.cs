/*
 * Sends a request with no body to the builder's URL and deserializes the reply into a
 * MailboxFolderCollection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class MailboxFoldersRequest : BaseRequest, IMailboxFoldersRequest
{
	public MailboxFoldersRequest(IMailboxFoldersRequestBuilder builder)
		: base(builder.RequestUrl, builder.Client, (IEnumerable<Option>)null)
	{
	}

	public async Task<MailboxFolderCollection> GetAsync(CancellationToken cancellationToken)
	{
		// The body is null, and ConfigureAwait(false) avoids resuming on the caller's
		// synchronization context.
		return await SendAsync<MailboxFolderCollection>(null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}
}
