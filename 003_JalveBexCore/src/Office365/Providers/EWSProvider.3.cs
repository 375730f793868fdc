/*
 * Two async iterators stream a mailbox folder's contents over EWS: one yields child folders, the
 * other yields only item unique IDs. Each refreshes the token, binds the parent folder by ID, then
 * pages through results 1000 at a time. Paging stops once the server reports no more results.
 * Callers receive entries lazily as each page arrives.
 */
using JalveBex.Core.DI;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Extension;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Providers.Interfaces;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Serialization.Json;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks.Dataflow;

namespace JalveBex.Core.Office365.Providers
{
	public partial class EWSProvider : IEWSProvider
	{
		public async IAsyncEnumerable<Folder> GetChildFoldersAsync(string folderId)
		{
			// Called once, before the bind, rather than per page.
			RefreshTokenIfExpired();
			Folder folder = await Folder.Bind(_exchangeService, new FolderId(folderId));
			await folder.Load();

			int pageSize = 1000;
			bool isLastPage = false;
			FolderView view = new FolderView(pageSize);
			do
			{
				FindFoldersResults results = await folder.FindFolders(view);
				foreach (Folder childFolder in results)
				{
					yield return childFolder;
				}

				if (!results.MoreAvailable)
				{
					isLastPage = true;
				}
				// The offset moves by the full page size, so requests start at 0, 1000, 2000 and
				// so on.
				view.Offset += pageSize;
			}
			while (!isLastPage);
		}

		public async IAsyncEnumerable<string> GetFolderItemIdsAsync(string parentFolderId)
		{
			RefreshTokenIfExpired();
			// IdOnly here and the Id-only property set below keep each response limited to item
			// identifiers.
			Folder folder = await Folder.Bind(_exchangeService, new FolderId(parentFolderId), BasePropertySet.IdOnly);
			await folder.Load();

			int pageSize = 1000;
			bool isLastPage = false;
			ItemView view = new ItemView(pageSize)
			{
				PropertySet = new PropertySet(ItemSchema.Id)
			};
			do
			{
				FindItemsResults<Item> results = await folder.FindItems(view);
				foreach (Item item in results)
				{
					yield return item.Id.UniqueId;
				}

				if (!results.MoreAvailable)
				{
					isLastPage = true;
				}
				view.Offset += pageSize;
			}
			while (!isLastPage);
		}
	}
}
