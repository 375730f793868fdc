using System.Net;
using System.Net.Http;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// A user's OneDrive through Microsoft Graph, as a restore writes it: items by path or by name in a
/// folder, simple uploads, uploads through upload sessions and batched reads; the folder calls are
/// those of <see cref="DriveItemProvider"/>. Every call names the user. The Graph provider is the
/// caller's and is not disposed here.
/// </summary>
public sealed class OneDriveProvider : DriveItemProvider, IOneDriveProvider
{
    public delegate IOneDriveProvider Factory(ILogger logger, IMSGraphProvider graphProvider);

    /// <summary>
    /// Upload URLs are pre-authenticated: they are called without the Graph client's token.
    /// </summary>
    private static readonly HttpClient UploadSessionClient = new();

    private readonly IMSGraphProvider _graphProvider;

    public OneDriveProvider(ILogger logger, IMSGraphProvider graphProvider)
        : base(logger, graphProvider, null, null, null, WellKnownDriveName.OneDrive)
    {
        _graphProvider = graphProvider;
    }

    private IDriveRequestBuilder Drive(string msUserId) => _graphProvider.GraphClient.Users[msUserId].Drive;

    /// <summary>
    /// Graph separates folders with '/'; the restore builds paths with '\'.
    /// </summary>
    private static string GraphPath(string path) => path.Replace('\\', '/');

    public Task<DriveItem> CreateFileByPathAsync(string msUserId, string filePath, Stream fileContent)
    {
        return Drive(msUserId).Root.ItemWithPath(GraphPath(filePath)).Content.Request().PutAsync<DriveItem>(fileContent);
    }

    public Task<DriveItem> CreateFileByParentAsync(string msUserId, string parentId, string fileName, Stream fileContent)
    {
        return Drive(msUserId).Items[parentId].ItemWithPath(GraphPath(fileName)).Content.Request().PutAsync<DriveItem>(fileContent);
    }

    public Task<DriveItem> GetDriveItemByIdAsync(string msUserId, string itemId)
    {
        return Drive(msUserId).Items[itemId].Request().GetAsync();
    }

    public Task<Drive> GetUserPrimaryDrive(string msUserId)
    {
        return Drive(msUserId).Request().GetAsync();
    }

    public DriveItem GetDriveItemByPath(string msUserId, string path)
    {
        return OrNullWhenMissingAsync(Drive(msUserId).Root.ItemWithPath(GraphPath(path)).Request().GetAsync()).GetAwaiter().GetResult();
    }

    public Task<DriveItem> GetDriveItemByParent(string msUserId, string parentId, string name)
    {
        var parent = string.IsNullOrEmpty(parentId) ? Drive(msUserId).Root : Drive(msUserId).Items[parentId];
        return OrNullWhenMissingAsync(parent.ItemWithPath(GraphPath(name)).Request().GetAsync());
    }

    public string GetUrlForDriveItemByPath(string msUserId, string path)
    {
        return Drive(msUserId).Root.ItemWithPath(GraphPath(path)).RequestUrl;
    }

    public string GetUrlForDriveItemByParentId(string msUserId, string parentId, string name)
    {
        var parent = string.IsNullOrEmpty(parentId) ? Drive(msUserId).Root : Drive(msUserId).Items[parentId];
        return parent.ItemWithPath(GraphPath(name)).RequestUrl;
    }

    public Task<List<BatchResponse<TResponse>>> BatchGet<TResponse>(List<BatchRequest> batchRequests, CancellationToken cancellationToken)
    {
        return _graphProvider.BatchGet<TResponse>(batchRequests, cancellationToken);
    }

    /// <summary>
    /// Opens an upload session for the file (by its name in the parent folder, or by its path from
    /// the drive's root without one), replacing a file of that name, and uploads the stream to it in
    /// slices. The session is known to the handler until the upload is done.
    /// </summary>
    public async Task<DriveItem> UploadFileSessionAsync(OneDriveUploadSessionHandler uploadSessionHandler, string parentId, string objectId,
        Stream stream, string uploadDestination, string driveId, string siteId, long fileSize, CancellationToken cancellationToken)
    {
        var drive = _graphProvider.GraphClient.Drives[driveId];
        var item = string.IsNullOrEmpty(parentId)
            ? drive.Root.ItemWithPath(GraphPath(uploadDestination))
            : drive.Items[parentId].ItemWithPath(GraphPath(uploadDestination).Split('/').Last());
        var properties = new DriveItemUploadableProperties
        {
            AdditionalData = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "replace" }
        };

        var uploadSession = await item.CreateUploadSession(properties).Request().PostAsync(cancellationToken);
        uploadSessionHandler.Add(objectId, uploadSession);
        var result = await new LargeFileUploadTask<DriveItem>(uploadSession, stream, baseClient: _graphProvider.GraphClient).UploadAsync();
        uploadSessionHandler.Remove(objectId);
        return result.ItemResponse;
    }

    /// <summary>
    /// Deletes the session and what was uploaded to it; a session the service no longer knows is gone already.
    /// </summary>
    public async Task DeleteUploadSessionAsync(UploadSession uploadSession)
    {
        using var response = await UploadSessionClient.DeleteAsync(uploadSession.UploadUrl);
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            throw new HttpRequestException($"Upload session could not be deleted: {response.StatusCode}", null, response.StatusCode);
        }
    }

    private static async Task<DriveItem> OrNullWhenMissingAsync(Task<DriveItem> request)
    {
        try
        {
            return await request;
        }
        catch (ServiceException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }
}
