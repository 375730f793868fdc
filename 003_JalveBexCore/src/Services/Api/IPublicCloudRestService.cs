/*
 * Combines the protected-object, agent-task, version, unprotected-object, site, team and group
 * contracts into one cloud REST service, and adds file-metadata, save-confirmation, user-lookup
 * and staging-wait calls. It extends IDisposable, so whoever holds an instance is responsible for
 * disposing it.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Services.Api;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api;

public interface IPublicCloudRestService : IProtectedObjects, IAgentTasks, IApiService, IDisposable,
    IProtectedObjectVersions, IUnprotectedObjects, ISiteService, ITeamService, IGroupService
{
    /// <summary>
    /// The result is a ValueTask, so callers should await it only once.
    /// </summary>
    ValueTask<FileMetadataResponse> SendMetadataFileAsync(FileMetadataRequest fileMetadataRequest,
        CancellationToken cancellationToken);

    IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(
        IEnumerable<FileMetadataRequest> listFileMetadataRequest, CancellationToken cancellationToken);

    Task SendConfirmationSavedFileToFileSystemAsync(ConfirmationSaveFileRequest confirmationSaveFileRequest,
        CancellationToken cancellationToken);

    /// <summary>
    /// The batch form returns a List&lt;string&gt;, while the single-item form returns only a Task.
    /// </summary>
    Task<List<string>> SendConfirmationSavedFilesToFileSystemAsync(
        IEnumerable<ConfirmationSaveFileRequest> listConfirmationSaveFileRequest, CancellationToken cancellationToken);

    Task<UserDetails> GetUserAsync(string guid, CancellationToken cancellationToken);

    /// <summary>
    /// retryTime is a TimeSpan, and the call takes the caller's class and method names as strings.
    /// </summary>
    Task WaitForStagingAsync(string className, string methodName, TimeSpan retryTime, CancellationToken cancellationToken);
}
