/*
 * Wraps a generated REST client for the agent protected-objects API. It converts domain requests
 * into cloud models through CloudMapper and maps the responses back into domain details. The
 * constructor builds one client, bound to an https base address and the task guid, and one mapper
 * that shares the logger. Every method calls through that client, and most pass results through
 * the mapper. Paged listings are exposed as async streams that keep requesting pages until a short
 * or empty page arrives. A missing response usually raises an exception, but single-object lookups
 * return null instead.
 */
using System.Runtime.CompilerServices;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.Item.WithDirectory;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Mappers;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.ReadyToStore;
using Serilog;
using JalveBex.Core.Infrastructure.Services;

namespace JalveBex.Core.Office365.Providers.Cloud
{
    public class CloudProtectedObjectProvider : ICloudProtectedObjectProvider
    {
        public delegate ICloudProtectedObjectProvider Factory(string taskId, string featureId);

        private readonly CloudClient _restClient;
        private readonly CloudMapper _cloudMapper;

        private ILogger Logger { get; }

        private int ServerRetries { get; }
        private TimeSpan RetryTime { get; }
        private int ChunkSize { get; }

        /// <summary>
        /// chunkSize defaults to 5242880, which is 5 × 1024 × 1024.
        /// </summary>
        public CloudProtectedObjectProvider(string taskGuid, ILogger logger, CloudClientFactory.Factory clientFactory, CloudMapper.Factory cloudMapperFactory, string serverAddress, int serverRetries,
            TimeSpan retryTime, int chunkSize = 5242880)
        {
            // Only serverAddress is validated, and an empty string also raises
            // ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(serverAddress))
            {
                throw new ArgumentNullException(nameof(serverAddress));
            }

            this.ServerRetries = serverRetries;
            this.RetryTime = retryTime;
            this.Logger = logger;
            this.ChunkSize = chunkSize;

            this._restClient = clientFactory("https://" + serverAddress, taskGuid, this.Logger);
            this._cloudMapper = cloudMapperFactory(this.Logger);
        }

        /// <summary>
        /// All items are mapped first and then posted in one request, so one call covers the whole
        /// batch. The result is null if the client returns no body.
        /// </summary>
        public async Task<List<FileMetadataResponseDTO>?> SendFileMetadataAsync(List<Selridor.DTO.Request.FileMetadataRequest> items, CancellationToken token)
        {
            var mapped = items.Select(x => _cloudMapper.Map(x)).ToList();
            return await _restClient.Api!.Agent.ProtectedObjects.File.Metadata.PostAsync(mapped, null, token);
        }

        /// <summary>
        /// Creates one FILE entry under parent.Guid, with contentLength sent as the size. It then
        /// makes a second round trip to fetch the stored object's full details by the guid the
        /// server assigned.
        /// </summary>
        public async Task<ProtectedObjectDetails> SendFileMetadataAsync(string externalSourceId, string name, long? lastWriteTime,
            long? contentLength, string? metadata, Dictionary<string, object?> additionalData, JalveBex.Core.DTO.NameAndGuidListRecord parent,
            CancellationToken token)
        {
            var response = await SendFileMetadataAsync([
                new Selridor.DTO.Request.FileMetadataRequest(externalSourceId, name, parent.Guid, ProtectedObjectType.FILE, null,
                    lastWriteTime, size: contentLength)
            ], token);
            // Throws when the response is null, the list is empty, or the first entry carries no
            // PoGuid.
            var poGuid = response?.FirstOrDefault()?.PoGuid ?? throw new InvalidOperationException("Missing response");
            // A null point in time asks GetAsync for the current state, and a null result is
            // turned into an exception rather than returned.
            return await GetAsync(poGuid, null, token) ?? throw new InvalidOperationException("Missing response");
        }

        public async Task<ProtectedObjectDetails> SendDirMetadataAsync(string? externalSourceId, string? name, string? displayName, string? parentGuid, string? parentName,
            ProtectedObjectType? type, string? metadata, long? lastWriteTime, Dictionary<string, object>? additionalData, CancellationToken token)
        {
            // The Parent object is always sent, even when both parentGuid and parentName are null.
            var response = await _restClient.Api!.Agent.ProtectedObjects.Dir.Metadata.PostAsync(new Core.Cloud.Models.ProtectedObjectRequest
            {
                AdditionalData = additionalData,
                ExternalSourceId = externalSourceId,
                Name = name,
                Parent = new GuidAndNameDTO
                {
                    Guid = parentGuid,
                    Name = parentName,
                },
                Type = type,
                Metadata = metadata,
                DisplayName = displayName,
                LastWriteTime = lastWriteTime
            }, null, token);
            if (response == null)
            {
                throw new InvalidOperationException("Missing response");
            }
            return _cloudMapper.Map(response);
        }

        public async Task<List<ProtectedObjectDetails>?> GetProtectedObjectsExternalSourceIdAsync(string? externalSourceId, CancellationToken token)
        {
            // externalSourceId becomes a path segment. A null body yields null rather than an
            // empty list, so callers must handle both outcomes.
            return (await _restClient.Api!.Agent.ProtectedObjects.ExternalSourceId[externalSourceId].GetAsync(null, token))?.Select(this._cloudMapper.Map).ToList();
        }

        public async Task DeleteByExternalSourceIdAsync(string externalSourceId, CancellationToken token)
        {
            // Sends an empty request body object along with the delete.
            await _restClient.Api!.Agent.ProtectedObjects.ExternalSourceId[externalSourceId].DeleteAsync(new(), null, token);
        }

        public async Task<ProtectedObjectDetails?> GetAsync(string guid, long? pointInTime, CancellationToken token)
        {
            // PointInTime is assigned unconditionally, so a null value is handed to the client as
            // null.
            var response = await _restClient.Api!.Agent.ProtectedObjects[guid].GetAsync(c => { c.QueryParameters.PointInTime = pointInTime; }, token);
            return response == null ? null : _cloudMapper.Map(response);
        }

        public async Task DeleteProtectedObjectsAsync(string guid, CancellationToken token)
        {
            await _restClient.Api!.Agent.ProtectedObjects[guid].DeleteAsync(null, token);
        }

        public async Task<ProtectedObjectDetails?> PatchAsync(string guid, ProtectedObjectsPatchRequest patchDto, CancellationToken token = default)
        {
            // Only the five listed fields are copied from patchDto into the cloud patch model.
            var response = await _restClient.Api!.Agent.ProtectedObjects[guid].PatchAsync(new ProtectedObjectPatchRequest
            {
                Deleted = patchDto.Deleted,
                ExternalSourceId = patchDto.ExternalSourceId,
                Metadata = patchDto.Metadata,
                Name = patchDto.Name,
                NewExternalSourceId = patchDto.NewExternalSourceId
            }, null, token);
            return response == null ? null : this._cloudMapper.Map(response);
        }

        public async IAsyncEnumerable<ProtectedObjectDetails> GetChildrenAsync(string guid, FilterObjects? filterObjects, bool? deleted,
            [EnumeratorCancellation] CancellationToken token, uint size = 100)
        {
            // Starts at -1 so the first increment requests page 0, which makes paging zero-based.
            int page = -1;
            List<ProtectedObjectDTO>? items;
            do
            {
                page++;
                items = await _restClient.Api!.Agent.ProtectedObjects[guid].Children.GetAsync(cfg =>
                {
                    cfg.QueryParameters.Page = page;
                    cfg.QueryParameters.Size = (long)size;
                    // The filter is set only when one is supplied, while Deleted is always
                    // assigned, including when it is null.
                    if (filterObjects is { } o) cfg.QueryParameters.FilterObjectsAsFilterObjects = o;
                    cfg.QueryParameters.Deleted = deleted;
                }, token);

                // A null page is treated as a service failure, unlike an empty list, which simply
                // ends the loop.
                if (items == null)
                {
                    throw new Core.Infrastructure.Exceptions.CloudServiceException();
                }

                foreach (var item in items.OrEmptyIfNull())
                {
                    yield return _cloudMapper.Map(item);
                }
            } while (items.Any() && items.Count == size);
        }


        public async IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetChildrenWithVersionsAsync(string guid, FilterObjects? filterObjects,
            [EnumeratorCancellation] CancellationToken token, uint size = 100)
        {
            // Uses the same zero-based paging as GetChildrenAsync, but there is no deleted filter.
            int page = -1;
            List<ProtectedObjectForDataVerificationTaskDTO>? items;
            do
            {
                page++;
                items = await _restClient.Api!.Agent.ProtectedObjects[guid].ChildrenWithVersions.GetAsync(cfg =>
                {
                    cfg.QueryParameters.Page = page;
                    cfg.QueryParameters.Size = (long)size;
                    if (filterObjects is { } o) cfg.QueryParameters.FilterObjectsAsFilterObjects = o;
                }, token);

                // Here a null page raises ArgumentNullException instead of CloudServiceException.
                ArgumentNullException.ThrowIfNull(items, nameof(items));

                foreach (var item in items.OrEmptyIfNull())
                {
                    var mapped = this._cloudMapper.Map(item);
                    // Each mapped item must be non-null, so the stream stops with an exception at
                    // the first item the mapper cannot map.
                    ArgumentNullException.ThrowIfNull(mapped, nameof(mapped));
                    yield return mapped;
                }
            } while (items.Any() && items.Count == size);
        }

        public async Task<ProtectedObjectCountDetails> GetCountRecursiveAsync(string guid, CancellationToken token)
        {
            var counts = await _restClient.Api!.Agent.ProtectedObjects[guid].CountRecursive.GetAsync(null, token);
            // The response goes to the mapper even when it is null. Only the mapped result is
            // checked.
            var mapped = this._cloudMapper.Map(counts);
            ArgumentNullException.ThrowIfNull(mapped, nameof(mapped));
            return mapped;
        }

        public async Task PutProtectedObjectsDataVerificationStatusAsync(string guid, VerificationStatus verificationStatus, CancellationToken token)
        {
            // Replaces the verification status of the object identified by guid.
            await _restClient.Api!.Agent.ProtectedObjects[guid].DataVerificationStatus.PutAsync(new DataVerificationStatusRequest
            {
                VerificationStatus = verificationStatus,
            }, null, token);
        }


        public async IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectsEventOccurenceAsync(string guid,
            [EnumeratorCancellation] CancellationToken token)
        {
            // Makes a single request with no paging. The results are only streamed to the caller
            // after the whole list has arrived.
            var items = await _restClient.Api!.Agent.ProtectedObjects[guid].EventOccurrence.GetAsync(null, token);
            ArgumentNullException.ThrowIfNull(items, nameof(items));

            foreach (var item in items.OrEmptyIfNull())
            {
                yield return _cloudMapper.Map(item);
            }
        }


        public async Task<ProtectedObjectDetailsWithDirectory?> GetProtectedObjectsWithDirectoryAsync(string guid,
            long? pointInTime = default, CancellationToken token = default)
        {
            // PointInTime is set only when it has a value, so an absent value leaves the query
            // parameter untouched.
            var x = await this._restClient.Api!.Agent.ProtectedObjects[guid].WithDirectory.GetAsync(
                cfg => { if (pointInTime.HasValue) { cfg.QueryParameters.PointInTime = pointInTime; } }, token);

            // A null response is passed straight to the mapper, and the nullable return type
            // leaves the outcome to it.
            return this._cloudMapper.Map(x);
        }

        public async Task<List<string>> SetProtectedObjectsToStoreAsync(IDictionary<string, bool> protectedObjects, CancellationToken token)
        {
            // Each guid-to-flag pair is carried in the body's AdditionalData as an object value,
            // not in a typed property.
            var response = await this._restClient.Api!.Agent.ProtectedObjects.ReadyToStore
                .PostAsync(new ReadyToStorePostRequestBody
                {
                    AdditionalData = protectedObjects.ToDictionary(s => s.Key, v => (object)v.Value)
                }, null, token);
            // Returns the guids the server reported as not found. When there is no response body,
            // the result is an empty list.
            return response?.NotFoundPovGuids ?? [];
        }

        /// <summary>
        /// Returns true whenever the post finishes without throwing. Failures surface only as
        /// exceptions.
        /// </summary>
        public async Task<bool> RestoreFinishedAsync(List<string> body, CancellationToken token)
        {
            await _restClient.Api!.Agent.ProtectedObjects.RestoreFinished.PostAsync(body, null, token);
            return true;
        }

        public async Task<Selridor.DTO.Response.AsyncJobGuidResponse> DeleteAsync(string id, CancellationToken token)
        {
            // Starts an asynchronous deletion and returns its job guid response. A null body
            // raises ArgumentNullException.
            var response = await _restClient.Api!.Agent.ProtectedObjects[id].Async.DeleteAsync(null, token);
            ArgumentNullException.ThrowIfNull(response, nameof(response));
            return _cloudMapper.Map(response);
        }

        public async Task<string> RestoreAsync(List<string> body, CancellationToken token)
        {
            // Posts the list of objects to restore and returns the guid of the asynchronous job
            // the server started for them.
            var response = await _restClient.Api!.Agent.ProtectedObjects.Restore.PostAsync(body, null, token);
            ArgumentNullException.ThrowIfNull(response, nameof(response));
            return response.AsyncJobGuid;
        }
    }
}
