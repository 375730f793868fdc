using JalveBex.Core.Feature;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Repository;
using JalveBex.Core.Services;
using JalveBex.Core.Utils;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using static JalveBex.Core.Feature.SqliteDatabase;

namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// REST abstraction for calling the Selridor REST API.
    /// </summary>
    public interface ISelridorRestService : IPublicSelridorRestService
    {
        /// <summary>
        /// Calling the Tallatix Selridor REST API for user creation with default settings.
        /// </summary>
        /// <param name="request">The request.</param>
        bool AddSelridorUser(TallatixUserRequest request);

        /// <summary>
        /// Calling the Tallatix Selridor REST API for SharePoint groups creation.
        /// </summary>
        /// <param name="tallatixGroup">The request.</param>
        Task<bool> AddSharePointGroupAsync(IEnumerable<SharePointGroupRequest> tallatixGroup, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a tuple rather than throwing, so a caller must check errorMessage as well as the
        /// registrations array to tell whether the sync with the server succeeded.
        /// </summary>
        Task<(ImmutableArray<ServiceProviderRegistration> registrations, string errorMessage)> SyncServiceProviderConfigurationAsync(ImmutableArray<ServiceProviderRegistration> services, JalveBex.Core.DTO.SelridorSettings selridorSettings, CancellationToken cancellationToken = default);

        /// <summary>
        /// Mark selridor user as deleted in SELRIDOR.
        /// </summary>
        /// <param name="selridorUserGuid"></param>
        /// <returns></returns>
        Task<bool> DeleteSelridorUserAsync(string selridorUserGuid);

        /// <summary>
        /// Add selridor user to service in SELRIDOR.
        /// </summary>
        /// <param name="selridorUserGuid"></param>
        /// <param name="serviceConfigGuid"></param>
        /// <returns></returns>
        Task<bool> AddSelridorUserToServiceAsync(string selridorUserGuid, string serviceConfigGuid);

        /// <summary>
        /// Mark selridor user deleted as undeleted in SELRIDOR.
        /// </summary>
        /// <param name="selridorUserGuid"></param>
        /// <returns></returns>
        Task<bool> UndeleteSelridorUserToServiceAsync(string selridorUserGuid);

        /// <summary>
        /// Mark selridor group as deleted in SELRIDOR.
        /// </summary>
        /// <param name="selridorGroupGuid"></param>
        /// <returns></returns>
        Task<bool> DeleteSelridorGroupAsync(string selridorGroupGuid);

        /// <summary>
        /// Add selridor group to service in SELRIDOR.
        /// </summary>
        /// <param name="selridorGroupGuid"></param>
        /// <param name="serviceConfigGuid"></param>
        /// <returns></returns>
        Task<bool> AddSelridorGroupToServiceAsync(string selridorGroupGuid, string serviceConfigGuid);

        /// <summary>
        /// Mark selridor group deleted as undeleted in SELRIDOR.
        /// </summary>
        /// <param name="selridorUserGuid"></param>
        /// <returns></returns>
        Task<bool> UndeleteSelridorGroupToServiceAsync(string selridorUserGuid);

        /// <summary>
        /// Mark selridor site as deleted in SELRIDOR.
        /// </summary>
        /// <param name="selridorSiteGuid"></param>
        /// <returns></returns>
        Task<bool> DeleteSelridorSiteAsync(string selridorSiteGuid);

        /// <summary>
        /// Add selridor site to service in SELRIDOR.
        /// </summary>
        /// <param name="selridorSiteGuid"></param>
        /// <param name="serviceConfigGuid"></param>
        /// <returns></returns>
        Task<bool> AddSelridorSiteToServiceAsync(string selridorSiteGuid, string serviceConfigGuid);

        /// <summary>
        /// Mark selridor site deleted as undeleted in SELRIDOR.
        /// </summary>
        /// <param name="selridorUserGuid"></param>
        /// <returns></returns>
        Task<bool> UndeleteSelridorSiteToServiceAsync(string selridorUserGuid);

        /// <summary>
        /// Signal to Selridor that agent is starting.
        /// </summary>
        /// <param name="agentGuid"></param>
        /// <returns></returns>
        Task SignalAgentStartingAsync(string agentGuid);

        /// <summary>
        /// Signal to Selridor that agent is running.
        /// </summary>
        /// <param name="agentGuid"></param>
        /// <returns></returns>
        Task SendHeartbeatAsync(string agentGuid);
    }

    /// <summary>
    /// Rest abstraction for calling the Selridor REST API.
    /// </summary>
    public interface IPublicSelridorRestService : IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        /// <summary>
        /// Adds or updates metadata for given version.
        /// </summary>
        /// <typeparam name="MetadataType">The type of the metadata.</typeparam>
        /// <param name="versionGuid">The version unique identifier.</param>
        /// <param name="metadataChangeRequest">The metadata change request.</param>
        Task AddMetadataToProtectedObjectVersionAsync<MetadataType>(string versionGuid, MetadataChangeRequest<MetadataType> metadataChangeRequest, CancellationToken cancellationToken);

        /// <summary>
        /// Get all user from Selridor service.
        /// </summary>
        /// <param name="organizationGuid"></param>
        /// <returns></returns>
        List<TallatixUserListRecordForAgent> GetAllUser(string organizationGuid);

        /// <summary>
        /// Results are streamed as they arrive, so enumeration can stop early or be cancelled
        /// through the token.
        /// </summary>
        IAsyncEnumerable<SharePointGroupResponse> GetSharePointGroupsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get list of user backup elements by type.
        /// </summary>
        /// <param name="selridorUserGuid">The User Unique Identifier</param>
        /// <param name="path">The path to file</param>
        /// <param name="elementType">The type of element</param>
        /// <param name="includeSubdirectory">True if we want to conduct a recursive requests</param>
        /// <returns></returns>
        List<Element> GetSelridorElementsByType(string selridorUserGuid, string path, JalveBex.Core.SelridorRestCommunication.Enum.FileType elementType, bool includeSubdirectory = true);

        /// <summary>
        /// Get List of user backup elements by type at given point in time.
        /// </summary>
        /// <param name="selridorUserGuid">The User Unique Identifier</param>
        /// <param name="path">The path to file</param>
        /// <param name="elementType">The type of element</param>
        /// <param name="pointInTime">point of time to point a file version</param>
        /// <param name="includeSubdirectory">True if we want to conduct a recursive requests</param>
        /// <returns></returns>
        List<Element> GetSelridorElementsByType(string selridorUserGuid, string path, JalveBex.Core.SelridorRestCommunication.Enum.FileType elementType, DateTime pointInTime, bool includeSubdirectory = true);

        /// <summary>
        /// Get stream of downloaded file via Selridor REST API.
        /// </summary>
        /// <param name="element">The element which will be downloaded</param>
        /// <param name="SelridorUserId"></param>
        /// <returns>Stream of downloaded element</returns>
        Stream GetSelridorFileDownloadStream(Element element, string SelridorUserId);

        /// <summary>
        /// Get list of user backup directories by path.
        /// </summary>
        /// <param name="selridorUserGuid">The User Unique Identifier</param>
        /// <param name="path">The path to file</param>
        /// <param name="includeSubdirectory">True if we want to conduct a recursive requests</param>
        /// <returns></returns>
        List<Element> GetSelridorFiles(string selridorUserGuid, string path, bool includeSubdirectory = true);

        /// <summary>
        /// Get List of user backup elements by type at given point in time.
        /// </summary>
        /// <param name="selridorUserGuid">The User Unique Identifier</param>
        /// <param name="path">The path to file</param>
        /// <param name="pointInTime">point of time to point a file version</param>
        /// <param name="includeSubdirectory">True if we want to conduct a recursive requests</param>
        /// <returns></returns>
        List<Element> GetSelridorFiles(string selridorUserGuid, string path, DateTime pointInTime, bool includeSubdirectory = true);


        /// <summary>
        /// Uploads the given stream as the content of the element of the Selridor user.
        /// </summary>
        /// <typeparam name="ResponseType">Response type</typeparam>
        /// <param name="selridorUserGuid">The user unique identifier</param>
        /// <param name="newElement">The element the stream belongs to</param>
        /// <param name="fileStream">File stream that will be included in request</param>
        /// <param name="cancellationToken">Helps with closing stream</param>
        /// <returns>If succes of type ResponseType</returns>
        public RestResponseObject<ResponseType> PutStream<ResponseType>(string selridorUserGuid, Element newElement, Stream fileStream, CancellationToken cancellationToken);
        /// <summary>
        /// Async twin of PutStream with the same arguments; the stream is only read here, and its
        /// lifetime is not shown to be managed by this call.
        /// </summary>
        public Task<RestResponseObject<ResponseType>> PutStreamAsync<ResponseType>(string selridorUserGuid, Element newElement, Stream fileStream, CancellationToken cancellationToken);

        /// <summary>
        /// Syncs office 365 user with selridor user with given guid.
        /// </summary>
        /// <param name="userGuid"></param>
        /// <param name="request"></param>
        bool ServiceUserSynchronization(string userGuid, ServiceConfigSynchronizationRequest request);

        /// <summary>
        /// Send metadata for file.
        /// </summary>
        /// <param name="fileMetadataRequest">The file metadata request.</param>
        /// <returns>Returns file metadata response.</returns>
        public ValueTask<FileMetadataResponse> SendMetadataFileAsync(FileMetadataRequest fileMetadataRequest, CancellationToken cancellationToken);

        /// <summary>
        /// Send metadata for given files.
        /// </summary>
        /// <param name="listFileMetadataRequest">The file metadata request.</param>
        /// <returns>Returns file metadata response.</returns>
        public IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(IEnumerable<FileMetadataRequest> listFileMetadataRequest, CancellationToken cancellationToken);

        /// <summary>
        /// Send confirmation saved file.
        /// </summary>
        /// <param name="confirmationSaveFileRequest">the confirm saved file request.</param>
        public Task SendConfirmationSavedFileToFileSystemAsync(ConfirmationSaveFileRequest confirmationSaveFileRequest, CancellationToken cancellationToken);

        /// <summary>
        /// Send confirmation saved file.
        /// </summary>
        /// <param name="listConfirmationSaveFileRequest">the confirm saved file request.</param>
        public Task SendConfirmationSavedFilesToFileSystemAsync(IEnumerable<ConfirmationSaveFileRequest> listConfirmationSaveFileRequest, CancellationToken cancellationToken);

        /// <summary>
        /// configGuid selects which storage provider configuration the server returns; the result
        /// is the base type, so callers test for the concrete provider type.
        /// </summary>
        Task<StorageProviderConfigBase> GetStorageProviderConfigAsync(string configGuid, CancellationToken cancellationToken);

        /// <summary>
        /// Get selridor user 
        /// </summary>
        /// <param name="guid">The user guid</param>
        Task<TallatixUserListRecordForAgent> GetSelridorUserAsync(string guid);
    }
}
