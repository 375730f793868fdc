using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AsyncJobGuidResponse = JalveBex.Core.Selridor.DTO.Response.AsyncJobGuidResponse;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;

namespace JalveBex.Core.Office365.Providers.Cloud
{
    /// <summary>
    /// Provider that handles all the requests related to protected objects.
    /// </summary>
    public interface ICloudProtectedObjectProvider
    {
        /// <summary>
        /// Sends a request to CloudProtected for creating a directory entity given the guid of the directory's parent.
        /// </summary>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns><see cref="ProtectedObjectDetails"/> The created directory entity.</returns>
        public Task<ProtectedObjectDetails> SendDirMetadataAsync(
            string externalSourceId,
            string name,
            string displayName,
            string parentGuid,
            string parentName,
            ProtectedObjectType? type,
            string metadata,
            long? lastWriteTime,
            Dictionary<string, object> additionalData,
            CancellationToken token);

        /// <summary>
        /// Sends a request to CloudProtected for creating a file entity.
        /// </summary>
        /// <param name="items">A dictionary where the key is the external source id of an entity,
        /// and the value is the request for that entity.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        public Task<List<FileMetadataResponseDTO>> SendFileMetadataAsync(List<FileMetadataRequest> items, CancellationToken token);

        /// <summary>
        /// Creates one file under the parent and returns it as the server holds it.
        /// </summary>
        public Task<ProtectedObjectDetails> SendFileMetadataAsync(string externalSourceId, string name, long? lastWriteTime,
            long? contentLength, string? metadata, Dictionary<string, object?> additionalData, JalveBex.Core.DTO.NameAndGuidListRecord parent,
            CancellationToken token);

        /// <summary>
        /// Searches for the entity given its ExternalSourceId.
        /// </summary>
        /// <param name="externalSourceId">The external source id of the entity used in Office 365.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>A List of <see cref="ProtectedObjectDetails"/>, wrapping the entities with the corresponding external source id.</returns>
        public Task<List<ProtectedObjectDetails>> GetProtectedObjectsExternalSourceIdAsync(string externalSourceId, CancellationToken token);

        /// <summary>
        /// Deletes all the entities (including children and versions) for a specific external source id.
        /// </summary>
        /// <param name="externalSourceId">The external source id of the entity used in Office 365.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Task graph that represents the delete all entities operation</returns>
        public Task DeleteByExternalSourceIdAsync(string externalSourceId, CancellationToken token);

        /// <summary>
        /// Fetches a protected object by its Guid.
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="pointInTime">Epoch timestamp of a precise moment of the entity. To be used when fetching version of entity</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Task graph that represents a Protected object</returns>
        public Task<ProtectedObjectDetails> GetAsync(
            string guid,
            long? pointInTime,
            CancellationToken token);

        /// <summary>
        /// Deletes an protected object by its Guid.
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Task graph that represents the delete entity operation</returns>
        public Task DeleteProtectedObjectsAsync(string guid, CancellationToken token);

        /// <summary>
        /// Patches an existing protected object entity with new values.
        /// </summary>
        /// <param name="guid">Guid of the protected object for patching.</param>
        /// <param name="patchDto">Values to patch the protected object with.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Task graph that contains the patched protected object.</returns>
        public Task<ProtectedObjectDetails> PatchAsync(string guid, ProtectedObjectsPatchRequest patchDto, CancellationToken token);

        /// <summary>
        /// Fetches all the children versions of an entity by its Guid given the size and FilterObject. This method iterates over all pages until there are no more pages.
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="filterObjects">Optional parameter of FilterObjects filter children using one of the two option: Newer or Older</param>
        /// <param name="deleted"><see cref="FilterObjects"/>Gets all the deleted entities if optional filterObject is not set, otherwise ignores this parameter</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <param name="size">The optional size of items to fetch on each page.</param>
        /// <returns>List of the children of an entity</returns>
        public IAsyncEnumerable<ProtectedObjectDetails> GetChildrenAsync(
            string guid,
            FilterObjects? filterObjects,
            bool? deleted,
            CancellationToken token,
            uint size = 100);

        /// <summary>
        /// Fetches all the children with versions of an entity by its Guid given the size and FilterObject. This method iterates over all pages until there are no more pages.
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="filterObjects">Optional parameter of FilterObjects filter children using one of the two option: Newer or Older</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <param name="size">The optional size of items to fetch on each page.</param>
        /// <returns>List of the children of an entity</returns>
        public IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetChildrenWithVersionsAsync(
            string guid,
            FilterObjects? filterObjects,
            CancellationToken token,
            uint size = 100);

       /// <summary>
        /// Fetches the count of an entity with its guid.
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns><see cref="ProtectedObjectCountDetails"/> The count details of the entity.</returns>
        public Task<ProtectedObjectCountDetails> GetCountRecursiveAsync(string guid, CancellationToken token);

        /// <summary>
        /// Sends a request to update the project verification status
        /// </summary>
        /// <param name="guid">Guid of the protected object to verify</param>
        /// <param name="verificationStatus">The verification status enum to update</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Http response of the put</returns>
        public Task PutProtectedObjectsDataVerificationStatusAsync(
            string guid,
            VerificationStatus verificationStatus,
            CancellationToken token);

        /// <summary>
        /// Fetches all the events used for this directory.
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        public IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectsEventOccurenceAsync(string guid, CancellationToken token);

        /// <summary>
        /// Fetches The protectedobject with more information to use as a parent
        /// </summary>
        /// <param name="guid">Guid of the entity hosted in CloudProtected</param>
        /// <param name="pointInTime">Epoch timestamp of a precise moment of the entity. To be used when fetching version of entity</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>The protected object entity.</returns>
        public Task<ProtectedObjectDetailsWithDirectory> GetProtectedObjectsWithDirectoryAsync(string guid, long? pointInTime, CancellationToken token);

        /// <summary>
        /// Creates a request to set a list of projects to store,
        /// when a protected object is set to store is marked to be able to be downloaded.
        /// </summary>
        /// <param name="protectedObjects">A dictionary of Protected objects to set to store</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>List of Guids of the Protected Objects that are stored.</returns>
        Task<List<string>> SetProtectedObjectsToStoreAsync(IDictionary<string, bool> protectedObjects, CancellationToken token);

        /// <summary>
        /// Get the restore job status and returns if it has finished or not
        /// </summary>
        /// <param name="body">list of protected object list id</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>boolean value that indicates if the restore job has finished</returns>
        Task<bool> RestoreFinishedAsync(List<string> body, CancellationToken token);

        /// <summary>
        /// Creates a request to start a restore
        /// </summary>
        /// <param name="body">list of protected object List Id</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>the restore id</returns>
        Task<string> RestoreAsync(List<string> body, CancellationToken token);

        /// <summary>
        /// Sends a delete request to delete a protected object.
        /// </summary>
        /// <param name="id">The id of the protected object to delete</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>An async job guid containing the async job to fetch the status</returns>
        Task<AsyncJobGuidResponse> DeleteAsync(string id, CancellationToken token);

    }
}
