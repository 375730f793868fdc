using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using Serilog;

	namespace JalveBex.Core.Office365.Providers {
		using JalveBex.Core.Selridor.Enum;
		using JalveBex.Core.Office365.DTO.Exchange.Enum;


    /// <summary>
    /// Common contract for Graph entities addressed by user and parent folder; a null
    /// additionalData means no extra options.
    /// </summary>
    public interface IProviderBase<TEntity> : IDisposable where TEntity : class
	{ 
        /// <summary>
        /// Delta state after the last incremental read, to be passed back as the
        /// synchronizationToken of the next call.
        /// </summary>
        SynchronizationToken SynchronizationToken { get; }

		/// <summary>
		/// Create an entity synchronous.
		/// </summary>
		/// <param name="userId">User id to perform this operation.</param>
		/// <param name="parentFolderId">Folder id to perform this operation.</param>
		/// <param name="displayName">Name of the entity.</param>
		/// <param name="additionalData">If the user or entity requires additional data.</param>
		/// <returns>The created entity.</returns>
		/// <exception cref="ApiException"></exception>
		Task<TEntity> CreateAsync(string userId, string parentFolderId, string displayName, IDictionary<string, object> additionalData = null, CancellationToken token = default);
		/// <summary>
		/// Delete MS entity.
		/// </summary>
		/// <param name="userId">User id to perform this operation.</param>
		/// <param name="parentFolderId">Folder id to perform this operation.</param>
		/// <param name="entityId">Entity id to delete.</param>
		/// <exception cref="ApiException"></exception>
		Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default);
		/// <summary>
		/// Gets the children entities from a parent folder.
		/// </summary>
		/// <param name="userId">User id to perform this operation.</param>
		/// <param name="parentFolderId">Folder id to perform this operation.</param>
		/// <param name="additionalData">Additional parameters in this dictionary.</param>
		/// <returns>IList of children entities.</returns>
		/// <exception cref="ApiException"></exception>
		IAsyncEnumerable<TEntity> GetChildrenAsync(string userId, string parentFolderId, IDictionary<string, object> additionalData = null, CancellationToken? token = default);
		/// <summary>
		/// Gets an entity from mailbox.
		/// </summary>
		/// <param name="userId">User id to perform this operation.</param>
		/// <param name="entityId">Entity id.</param>
		/// <param name="additionalData">The additional data.</param>
		/// <returns>Entity</returns>
		/// <exception cref="ApiException"></exception>
		Task<TEntity> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null, CancellationToken? token = default);
		/// <summary>
		/// Gets an incremental delta changes, the last sync token from <see cref="SynchronizationToken"/> object.
		/// </summary>
		/// <param name="userId">User id to perform this operation.</param>
		/// <param name="parentFolderId">Parent id folder.</param>
		/// <param name="synchronizationToken">Sync token with the last sync token.</param>
		/// <returns>Entity list.</returns>
		/// <exception cref="ApiException"></exception>
		IAsyncEnumerable<TEntity> GetIncrementalChangesAsync(string userId, string parentFolderId, Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null, CancellationToken? token = default);
		/// <summary>
		/// Gets the root folder for the entities.
		/// </summary>
		/// <returns>Root folder.</returns>
		/// <exception cref="ApiException"></exception>
		Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default);

		/// <summary>
		/// Check if there has been 
		/// </summary>
		/// <param name="synchronizationToken">Collection that has the sync token and the next link.</param>
		/// <returns>If there are changes</returns>
		/// <exception cref="ApiException"></exception>
		Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null);
	}

	/// <summary>
	/// Holds the factory delegate so every provider type is built from the same set of
	/// dependencies.
	/// </summary>
	public static class ProviderBase 
	{
		/// <summary>
		/// Builds a provider for one user; driveName defaults to None, so callers that need a given
		/// drive must pass it.
		/// </summary>
		public delegate IProviderBase<T> Factory<T>(
            ILogger logger,
            IMSGraphProvider graphProvider,
            MSGraphConfig graphConfiguration,
            string userId,
            string email,
            TransferTimeHandler transferTimeHandler,
			JalveBex.Core.DTO.Configuration configuration,
			FeatureHelper featureHelper,
			Dictionary<AdditionalProperties, object> additionalProperties,
            WellKnownDriveName driveName = WellKnownDriveName.None) where T : class;
	}
}
