using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using Microsoft.Graph;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace JalveBex.Core.Office365.Providers.SharePointProvider
{
	/// <summary>
	/// SharePoint operations that mix Graph and CSOM calls; it is disposed asynchronously, so
	/// callers should use await using.
	/// </summary>
	public interface ISharePointProvider : IAsyncDisposable
	{
		/// <summary>
		/// Get the lists of the site, each with its rows
		/// </summary>
		/// <returns>list</returns>
		Task<List<ListDefinition>> GetListsAsync(string siteUrl);

		/// <summary>
		/// Gets the metadata of a site: its Graph description and the settings of its web
		/// </summary>
		/// <param name="site">The site, as Microsoft Graph gives it</param>
		/// <param name="token">The cancellation token which cancels pending asynchronous calls.</param>
		/// <returns>The site metadata; navigation is not set</returns>
		Task<SiteMetadata> GetSiteMetadataAsync(Microsoft.Graph.Site site, CancellationToken token);

		/// <summary>
		/// Gets the quick launch and the top navigation bar of a site, with their children
		/// </summary>
		/// <param name="siteUrl">Url site</param>
		/// <returns>The navigation of the site</returns>
		Task<NavigationMetadata> GetNavigationItemsAsync(string siteUrl);


		/// <summary>
		/// Gets the list template for a retry task, checks if it exists and returns if not throws template specific exception.
		/// </summary>
		/// <param name="listId">The identifier for the list it's restoring.</param>
		/// <param name="cancellationToken">The exception thrown when the adding request is cancelled</param>
		/// <returns>Task result with the Template object or null</returns>
		/// <exception cref="TemplateMissingException">Exception thrown when there's a template that's missing</exception>
		/// <exception cref="TaskCanceledException">Task cancel exception</exception>
        Task<Template> GetRetryListTemplateAsync(string listId, CancellationToken cancellationToken);

		/// <summary>
		/// Count the number of rows in the given list using CSOM
		/// </summary>
		/// <param name="listId">Guid of the list</param>
		/// <returns>Number of rows</returns>
		Task<int> CountRowListAsync(Guid listId);

		/// <summary>
		/// Gets all attachment files for a given list item using the new drive approach and its File property.
		/// </summary>
		/// <param name="listId">Identifier for the list.</param>
		IAsyncEnumerable<AttachmentListItemFile> GetAttachmentFilesForListItem(Guid listId, string listItemId);

		/// <summary>
		/// Check if the item exist in list before Creation
		/// </summary>
		/// <param name="itemAndAttachments">List Item</param>
		/// <param name="overwrite">if true update items if it exists</param>
		/// <param name="listId">Guid of the list</param>
		/// <returns>Returns the id of the file</returns>
		Task<string> CreateOrUpdateListItemAsync(SharePointListItem itemAndAttachments, bool overwrite, Guid listId);

		/// <summary>
		/// Delete template if exists
		/// </summary>
		/// <param name="siteUrl">Url site</param>
		/// <param name="templateName">template name</param>
		Task DeleteTemplateAsync(string siteUrl, string templateName);

		/// <summary>
		/// Gets the client context for the tenant.
		/// </summary>
		/// <returns>The client context for the tenant.</returns>
		ClientContext GetClientContextForTenant();

		/// <summary>
		/// Gets a SharePoint List in the target site if it exists
		/// </summary>
		/// <param name="listId">GUID of the list</param>
		/// <returns>The listDefinition object which represents a SharePoint list</returns>
		Task<ListDefinition> GetListIfExistAsync(Guid listId);

		/// <summary>
		/// Create A template for a SharePoint list
		/// </summary>
		/// <param name="webUrl">Site Url</param>
		/// <param name="templateName">Template name</param>
		/// <param name="templateFile">Template bytes</param>
		Task<bool> TryCreateTemplateAsync(string webUrl, string templateName, byte[] templateFile);

		/// <summary>
		/// Gets a site by its Id in Microsoft Graph.
		/// </summary>
		/// <param name="siteId">Id in Microsoft Graph</param>
		/// <returns>site description from Microsoft graph.</returns>
		Task<Microsoft.Graph.Site> GetSiteByIdAsync(string siteId, CancellationToken token);

		/// <summary>
		/// Sets the URL to redirect to when opening the site.
		/// </summary>
		/// <param name="siteUrl">Url site</param>
		/// <param name="welcomePage">page url to redirect</param>
		/// <returns>True if set fine</returns>
		Task<bool> SetWelcomePage(string siteUrl, string welcomePage);
		/// <summary>
		/// Publish all pages on a site's wiki that are not already published
		/// </summary>
		/// <param name="siteUrl">Url site</param>
		/// <returns>True if set fine</returns>
		Task PublishPages(string siteUrl);

		/// <summary>
		/// Get all the drives of a SharePoint site using SharePoint Group site id.
		/// </summary>
		/// <param name="siteId">The id of the SharePoint site or Team Group.</param>
		/// <param name="token">The cancellation token which cancels pending asynchronous calls.</param>
		/// <param name="queryOptions">Optional parameter rarely used to set parameters in the get request.</param>
		/// <returns>The list of drives of a site.</returns>
		Task<ISiteDrivesCollectionPage> GetSiteDrivesCollectionPage(string siteId, CancellationToken token,
			List<QueryOption> queryOptions = null);

		/// <summary>
		/// Gets site status is site is read-only or full access
		/// </summary>
		/// <param name="siteUrl">the Url of the site to get the status</param>
		/// <returns>A Site status enum</returns>
        Task<SiteStatus> GetSiteStatusAsync(string siteUrl);

		/// <summary>
		/// Creates a SharePoint list
		/// </summary>
		/// <param name="list">ListDefinition get the data information of the list</param>
		/// <param name="templateName">templateName to use get the template from the local function path</param>
			/// <returns>The listDefinition object which represents a SharePoint list</returns>
			Task<ListDefinition> CreateListAsync(ListDefinition list, string templateName);

        /// <summary>
        /// Gets all the sites for the tenant.
        /// </summary>
        /// <param name="token">A cancellation token.</param>
        /// <returns>An async enumerable of all the SharePoint sites for the tenant.</returns>
        IAsyncEnumerable<SharePointSiteEntity> GetSitesAsync(CancellationToken token);

		/// <summary>
		/// Create a sub site of specific LCID site template
		/// </summary>
		/// <param name="metadata">Site Metadata</param>
		/// <param name="token">The cancellation token which cancels pending asynchronous calls.</param>
		/// <returns>Returns the site created</returns>
		Task<Microsoft.Graph.Site> CreateSubSiteAsync(SiteMetadata metadata, CancellationToken token);

		/// <summary>
		/// Gets the team group from the ID
		/// </summary>
		/// <param name="id">Id of the team group</param>
		/// <param name="token">CloudTask cancellation token</param>
		/// <returns>Returns the site group</returns>
		Task<Microsoft.Graph.Site> GetGroupSite(string id, CancellationToken token);

		/// <summary>
		/// Get Groups by display name
		/// </summary>
		/// <param name="groupName">Display name of the group</param>
		/// <returns>Returns a key value pair of guid and name of the group.</returns>
		Task<Dictionary<string, string>> GetGroupsByName(string groupName);

		/// <summary>
		/// Restore Navigation's from the json file into the destination site using Contex.
		/// </summary>
		/// <param name="siteUrl">Url of the destination site</param>
		/// <param name="navigationMetadata">SiteNavigation's stored as a List of navigation's flatten</param>
		Task RestoreNavigationAsync(string siteUrl, NavigationMetadata navigationMetadata);

		/// <summary>
		/// Get the root site url for the tenant using CSOM
		/// </summary>
		/// <returns>Root site Url</returns>
		Task<string> GetRootSiteUrlAsync();

		/// <summary>
		/// Gets a site by its URL in Microsoft Graph.
		/// </summary>
		/// <param name="siteUrl">URL whether tenant root or site id in Microsoft Graph style</param>
		/// <param name="token">The cancellation token which cancels pending asynchronous calls.</param>
		/// <returns>site description from Microsoft graph.</returns>
		Task<Microsoft.Graph.Site> GetSiteByUrlAsync(string siteUrl, CancellationToken token);

        /// <summary>
        /// Checks if the Site is a subsite by checking on the url if a sites/ or teams/ exists given the hubsite.
        /// </summary>
        /// <param name="siteUrl">Url site</param>
        /// <returns>True if the site contains sites/ or teams/ in the url</returns>
        bool CheckIfSubSite(string siteUrl);

		/// <summary>
		/// Create other site based on the site template given:
		/// STS#3
		/// </summary>
		Task<Microsoft.Graph.Site> CreateOtherSiteAsync(SiteMetadata metadata, CancellationToken token);

        /// <summary>
        /// Create Document Library List (No that is not the same as a List)
        /// </summary>
        /// <param name="siteId">id of the site where the list will be created</param>
        /// <param name="title">Title of the list v</param>
        /// <param name="siteUrl">URL of the site v</param>
        /// <param name="token">Cancellation token v</param>
        Task<Microsoft.Graph.List> CreateDocumentListAsync(string siteId,
			string title,
			string webUrl,
			string siteUrl,
			CancellationToken token);

        /// <summary>
        /// Create or update a file in a SharePoint site
        /// </summary>
        /// <param name="siteId">the identifier of the site where the file will be stored</param>
        /// <param name="rootDriveId">the identifier of the document list drive</param>
        /// <param name="filePath">the path where the file will be stored</param>
        /// <param name="fileContent">the file content as a stream</param>
        /// <param name="token">Cancellation token</param>
        Task<DriveItem> CreateFileAsync(string siteId, string rootDriveId, string filePath, Stream fileContent, CancellationToken token);

        /// <summary>
        /// Gets the site design for a SharePoint site using SPO API
        /// </summary>
        /// <param name="siteUrl">Site url</param>
        /// <returns>String object with the contents of the site design for the given source site</returns>
        Task<string> GetSiteDesignAsync(string siteUrl);

		/// <summary>
		/// Runs a SharePoint site design job to generate the site
		/// </summary>
		/// <param name="siteUrl">Site url</param>
		/// <param name="jsonSiteScript">site design json as string</param>
		/// <param name="webTemplate">Web template name</param>
		Task RestoreSiteDesignAsync(string siteUrl, string jsonSiteScript, string webTemplate);

		/// <summary>
		/// Check if recycled bin contains a deleted site with the same url
		/// and restore it if it finds it.
		/// </summary>
		/// <param name="siteUrl">the url of the restored site</param>
		/// <param name="siteDisplayName">The display name of the restored site</param>
		/// <param name="restoreDeletedSiteInterval">The interval of entity deletion to restore a site</param>
		/// <param name="token">cancellation token</param>
		Task RestoreDeletedSiteFromRecycledBinAsync(string siteUrl, string siteDisplayName, TimeSpan restoreDeletedSiteInterval, CancellationToken token);

        /// <summary>
        /// Restore site metadata via CSOM
        /// </summary>
        /// <param name="metadata">Site metadata</param>
        Task<Microsoft.SharePoint.Client.Site> RestoreSiteMetadataAsync(SiteMetadata metadata);

		/// <summary>
		/// Get site owner new responsible
		/// </summary>
		/// <returns>User</returns>
		Task<Microsoft.SharePoint.Client.User> GetSiteOwner();

		/// <summary>
		/// Sets new responsible as site owner
		/// </summary>
		/// <param name="ownerName">Owner name or email</param>
		Task SetSiteOwner(string ownerName);

		/// <summary>
		/// Create a SharePoint sync link
		/// </summary>
		/// <param name="linkUrl">link url</param>
		/// <param name="overwrite">link with the same name</param>
		/// <returns>task</returns>
		Task CreateLinkAsync(string linkUrl, bool overwrite);

		/// <summary>
		/// Gets the navigation submenu by id using CSOM in a target site
		/// </summary>
		/// <param name="nodeId">Node id used to get submenu</param>
		/// <returns>Navigation node collection or null if none exists</returns>
		Task<NavigationNodeCollection> GetNavigationSubmenuAsync(int nodeId);

        /// <summary>
        /// Gets the SharePoint Integrated Drive Query Url for a specific driveItem given a path.
        /// </summary>
        /// <param name="userId">Id of the user</param>
        /// <param name="path">Path of the drive item</param>
        /// <param name="driveId">Id of the driveItem</param>
        /// <param name="siteId">Id of the site that the drive item is in sharepoint</param>
        /// <returns>A string representing the sharepoint url.</returns>
        string GetUrlForDriveItemByPath(string userId, string path, string driveId = null, string siteId = null);

        /// <summary>
        /// Gets the SharePoint Integrated Drive Query Url for a specific driveItem given a parent.
        /// </summary>
        /// <param name="userId">Id of the user.</param>
        /// <param name="parentId">Id of the parent which will be used to guery </param>
        /// <param name="filename">Name of the drive item that the url referers to. If the name does not match with the actual name of the drive item
        /// all user permission will be lost.</param>
        /// <param name="driveId">Id of the driveItem</param>
        /// <param name="siteId">Id of the site that the drive item is in sharepoint</param>
        /// <returns>A string representing the sharepoint url.</returns>
        string GetUrlForDriveItemByParentId(string userId, string parentId, string filename, string driveId = null, string siteId = null);

        /// <summary>
        /// Send a list of batched request to Microsoft Graph for Get operations.
        /// </summary>
        /// <typeparam name="TResponse">Response expected for the graph call in the list of request.</typeparam>
        /// <param name="batchRequests"> Collection of request to batch.</param>
        /// <returns>List of responses for each batched requests.</returns>
        Task<List<BatchResponse<TResponse>>> BatchGet<TResponse>(List<BatchRequest> batchRequests, CancellationToken cancellationToken);
    }
}
