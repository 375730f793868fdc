/*
 * Combines the protected-object, task, version, site, Teams and group interfaces with user, group,
 * metadata and storage calls into the server API that features use. Metadata and save
 * confirmations come in single and batch forms, and group listing and batch metadata return async
 * sequences.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Services;

using System.Net.Http;

namespace JalveBex.Core.Selridor
{
    /// <summary>
    /// Server API exposed to features; ISelridorRestService adds agent-only calls on top of it.
    /// </summary>
    public interface IPublicSelridorRestService : IProtectedObjects, IAgentTasks, IApiService,
        IProtectedObjectVersions, IUnprotectedObjects, ISiteService, ITeamService, IGroupService
    {
        /// <summary>
        /// Takes the organization GUID and returns all of its users in one list.
        /// </summary>
        Task<List<TallatixUserListRecordForAgent>> GetAllUserAsync(string organizationGuid);

        /// <summary>
        /// Get all ACTIVE groups for organization.
        /// </summary>
        /// <returns>List of Microsoft 365 organization groups</returns>
        IAsyncEnumerable<Microsoft365GroupResponse> GetMicrosoft365GroupsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// A ValueTask for a single request; like any ValueTask, it should be awaited only once.
        /// </summary>
        ValueTask<FileMetadataResponse> SendMetadataFileAsync(FileMetadataRequest fileMetadataRequest,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns responses as an async sequence, so callers consume them with await foreach and
        /// can stop early through the token.
        /// </summary>
        IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(IEnumerable<FileMetadataRequest> listFileMetadataRequest,
            CancellationToken cancellationToken);

        //SaveFile to FileSystem
        Task SendConfirmationSavedFileToFileSystemAsync(ConfirmationSaveFileRequest confirmationSaveFileRequest,
            CancellationToken cancellationToken);

        /// <summary>
        /// Batch form of the single confirmation above; it returns no per-item result.
        /// </summary>
        Task SendConfirmationSavedFilesToFileSystemAsync(IEnumerable<ConfirmationSaveFileRequest> listConfirmationSaveFileRequest,
            CancellationToken cancellationToken);

        /// <summary>
        /// Looks up a storage provider configuration by its GUID string.
        /// </summary>
        Task<StorageProviderConfigBase> GetStorageProviderConfigAsync(string configGuid, CancellationToken cancellationToken);

        Task<TallatixUserListRecordForAgent> GetSelridorUserAsync(string guid);
        /// <summary>
        /// Sets an external source ID for the user identified by guid and email, and returns the
        /// updated record.
        /// </summary>
        Task<TallatixUserListRecordForAgent> UpdateSelridorUserExternalSourceIdAsync(string guid, string email, string externalSourceId);
    }
}
