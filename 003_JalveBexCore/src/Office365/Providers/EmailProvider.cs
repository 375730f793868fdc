/*
 * Wraps Graph mail-folder calls for one user: creating a child folder, listing every child folder
 * across result pages, and fetching the Deleted Items, Drafts, Inbox and Sent Items well-known
 * folders. The child-folder listing is awaited. The other calls block on the Graph task with Wait
 * and then read Result. A failed call therefore surfaces as an AggregateException.
 */
using GraphApi = Microsoft.Graph;
using Message = Microsoft.Graph.Message;
using MailFolder = Microsoft.Graph.MailFolder;
using System.Collections.Generic;
using MailFolderChildFoldersCollectionPage = Microsoft.Graph.MailFolderChildFoldersCollectionPage;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

public class EmailProvider : ExchangeProvider<Message>, IEmailProvider
{
	public delegate IEmailProvider Factory(ILogger logger, IMSGraphProvider graphProvider);
	private readonly IMSGraphProvider _graphProvider;
	
	public EmailProvider(ILogger logger, IMSGraphProvider graphProvider) : base(logger)
	{
		Logger = logger;
		_graphProvider = graphProvider;
	}

	/// <summary>
	/// Holds the same logger that the constructor also passes to the base class.
	/// </summary>
	private ILogger Logger { get; }

	/// <summary>
	/// Adds a folder with only DisplayName set under parentId and blocks until Graph returns the
	/// created folder.
	/// </summary>
	public MailFolder CreateMailFolder(string msUserId, string parentId, string folderName)
	{
		Logger.Debug("Creating Mail Folder {@FolderName}", folderName);

		var mailfolder = new MailFolder
		{
			DisplayName = folderName
		};

		var mfolder = _graphProvider.GraphClient.Users[msUserId].MailFolders[parentId].ChildFolders.Request().AddAsync(mailfolder);
		mfolder.Wait();

		return mfolder.Result;
	}

    /// <summary>
    /// Collects the first page, then follows NextPageRequest until it is null. A null first
    /// response yields an empty list rather than null.
    /// </summary>
    public async Task<List<MailFolder>> GetChildMailFoldersAsync(string MSuserId, string ParentID)
    {
        Logger.Debug("Getting Child Mail Folders ...");

		var folders = await _graphProvider.GraphClient.Users[MSuserId].MailFolders[ParentID].ChildFolders.Request().GetAsync();

		var mailFolders = new List<MailFolder>();

		if(folders != null){
			foreach(var folder in folders){
				mailFolders.Add(folder);
			}
			while(folders.NextPageRequest != null){
				folders = await folders.NextPageRequest.GetAsync();
				foreach(var folder in folders){
					mailFolders.Add(folder);
				}
			}
		}

		return mailFolders;
    }

	public MailFolder GetDeletedItems(string MSuserId)
    {
        Logger.Debug("Getting Deleted Items ...");

		// Blocks on the request for the well-known Deleted Items folder; the Drafts, Inbox and
		// Sent Items getters below follow the same pattern.
		var deletedItems = _graphProvider.GraphClient.Users[MSuserId].MailFolders.DeletedItems.Request().GetAsync();
		deletedItems.Wait();

		return deletedItems.Result;
    }

	public MailFolder GetDrafts(string MSuserId)
    {
        Logger.Debug("Getting Drafts ...");

		var drafts = _graphProvider.GraphClient.Users[MSuserId].MailFolders.Drafts.Request().GetAsync();
		drafts.Wait();

		return drafts.Result;
    }

	public MailFolder GetInbox(string MSuserId)
    {
        Logger.Debug("Getting Inbox ...");

		var drafts = _graphProvider.GraphClient.Users[MSuserId].MailFolders.Inbox.Request().GetAsync();
		drafts.Wait();

		return drafts.Result;
    }

	public MailFolder GetSentItems(string MSuserId)
    {
        Logger.Debug("Getting Sent Items ...");

		var drafts = _graphProvider.GraphClient.Users[MSuserId].MailFolders.SentItems.Request().GetAsync();
		drafts.Wait();

		return drafts.Result;
    }

	public void Dispose()
	{
	}
}
