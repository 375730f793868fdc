using System.Net.Http;
using Microsoft.Graph;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;

namespace JalveBex.Core.Office365.Providers
{
    /// <summary>
	/// Interface for getting drives from sharepoint
	/// </summary>
	public interface IOneDriveProvider : IUploadFileSessionProvider, IProviderBase<DriveItem>, IDisposable {
        /// <summary>
        /// Creates a file v
        /// </summary>
        /// <param name="msUserId">Ms user identification.</param>
        /// <param name="filePath">Where to store the file in the drive.</param>
        /// <param name="fileContent">Stream with thefile to be uploaded.</param>
        /// <returns>Drive item that has been uploaded</returns>
        Task<DriveItem> CreateFileByPathAsync(string msUserId, string filePath, Stream fileContent);

        /// <summary>
        /// Creates a file
        /// </summary>
        /// <param name="msUserId">Ms user identification.</param>
        /// <param name="parentId">The drive item parent identification where the item willbe uploaded.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileContent">Stream with thefile to be uploaded.</param>
        /// <returns>Drive item that has been uploaded</returns>
        Task<DriveItem> CreateFileByParentAsync(string msUserId, string parentId, string fileName, Stream fileContent);

        /// <summary>
        /// Get a drive item bu its id.
        /// </summary>
        /// <param name="msUserId">Ms user identification.</param>
        /// <param name="itemId">Id of the drive item.</param>
        /// <returns>drive item found.</returns>
        Task<DriveItem> GetDriveItemByIdAsync(string msUserId, string itemId);

        /// <summary>
        /// Gets user primary drive.
        /// </summary>
        /// <param name="msUserId">ms user Id.</param>
        /// <returns>Primary Drive for the user.</returns>
        Task<Drive> GetUserPrimaryDrive(string msUserId);

        /// <summary>
        /// Gets a drive item by its path from the root of the user's drive.
        /// </summary>
        /// <param name="msUserId">Ms user identification.</param>
        /// <param name="path">Path of the item, its folders separated by '/' or '\'.</param>
        /// <returns>The drive item, or null when there is none at the path.</returns>
        DriveItem GetDriveItemByPath(string msUserId, string path);

        /// <summary>
        /// Gets a drive item by its name in a folder.
        /// </summary>
        /// <param name="msUserId">Ms user identification.</param>
        /// <param name="parentId">Id of the folder; the root when null.</param>
        /// <param name="name">Name of the item.</param>
        /// <returns>The drive item, or null when the folder holds none of that name.</returns>
        Task<DriveItem> GetDriveItemByParent(string msUserId, string parentId, string name);

        /// <summary>
        /// The request URL of a drive item by its path, for a batched request.
        /// </summary>
        string GetUrlForDriveItemByPath(string msUserId, string path);

        /// <summary>
        /// The request URL of a drive item by its name in a folder, for a batched request.
        /// </summary>
        string GetUrlForDriveItemByParentId(string msUserId, string parentId, string name);

        /// <summary>
		/// Send a list of batched request to Microsoft Graph for Get operations.
		/// </summary>
		/// <typeparam name="TResponse">Response expected for the graph call in the list of request.</typeparam>
		/// <param name="batchRequests"> Collection of request to batch.</param>
		/// <returns>List of responses for each batched requests.</returns>
		Task<List<BatchResponse<TResponse>>> BatchGet<TResponse>(List<BatchRequest> batchRequests, CancellationToken cancellationToken);
    }
}
