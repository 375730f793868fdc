/*
 * Streams results from the REST client for two kinds of operation. One posts a batch of file
 * metadata records and yields a result for each file. The other pages through protected-object
 * searches. On a failed or empty response, the metadata call yields one invalid result per
 * request, but a few specific error codes are thrown as exceptions instead. Both search methods
 * call SearchProtectedObjectAsync repeatedly with a rising page number. They stop when a page
 * comes back null, empty or shorter than the requested size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using JalveBex.Core.Configuration;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.SelridorRestCommunication.Constants;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.AgentTask;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.DTO.VersionRequest;
using JalveBex.Core.Services;
using Serilog;
using Serilog.Events;
using Constants = JalveBex.Core.Constants;

namespace JalveBex.Core.SelridorRestCommunication
{
    public partial class SelridorRestService : ISelridorRestService, IPublicSelridorRestService, IProtectedObjects, IAgentTasks, IUsers, IApiService, IDisposable, IProtectedObjectVersions, IUnprotectedObjects, ISites
    {
        public async IAsyncEnumerable<FileMetadataResponse> SendMetadataFilesAsync(IEnumerable<FileMetadataRequest> listFileMetadataRequest, CancellationToken cancellationToken)
        {
            // The input is turned into a list once, so the count check, the POST body and the
            // fallback loop all use the same items and the source is enumerated only once.
            var _listFileMetadataRequest = listFileMetadataRequest.ToList();
            RestResponseObject<IEnumerable<FileMetadataResponse>> response = null;

            if (_listFileMetadataRequest.Count == 0)
            {
                yield break;
            }

            try
            {
                var requestUrl = $"{ProtectedObjects.BaseEndpoint}/{ProtectedObjects.Temp}";
                response = await _restClient.SendRequestWithRestResponseAsync<IEnumerable<FileMetadataRequest>, IEnumerable<FileMetadataResponse>>(requestUrl, HttpMethod.Post, _listFileMetadataRequest, cancellationToken: cancellationToken);
            }
            catch (Exception exception)
            {
                // The exception is logged and swallowed, so response stays null and the code below
                // yields an invalid result for every request.
                Logger.ErrorWithSource(exception, "has thrown an exception");
            }

            if (response?.Content == null || response.ErrorCode != 0)
            {
                if (response != null)
                {
                    // Codes -17002 and -17003 end the stream with a ServerException instead of
                    // producing invalid results.
                    if (response.ErrorCode == -17002 || response.ErrorCode == -17003)
                        throw new ServerException(response.ErrorCode, response.ErrorResponse);
                }

                // Code -17005 is turned into a cancellation exception rather than invalid results.
                if (response?.ErrorCode == -17005)
                    throw new SelridorTaskCanceledException();

                Logger.ErrorWithSource("Response was not a success or content is missing. Response: {@response}", response);

                // Each request gets IsValid false with its own ExternalSourceId, so callers can
                // match failures back to inputs. For example, three requests with a null response
                // yield three invalid results.
                foreach (var fileMetadataRequest in _listFileMetadataRequest)
                {
                    yield return new FileMetadataResponse() { IsValid = false, ExternalSourceId = fileMetadataRequest.ExternalSourceId };
                }

                yield break;
            }

            foreach (var fileMetadataResponse in response.Content)
            {
                yield return fileMetadataResponse;
            }
        }

        public async IAsyncEnumerable<ProtectedObjectDetails> GetAllProtectedObjectsUserSearchAsync(ProtectedObjectUserSearchRequest request, uint chunkSize = 10, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Pages are 1-based, and page++ sends the current value before advancing it.
            uint page = 1;
            List<ProtectedObjectDetails> protectedObjects;

            if (request == null) throw new ArgumentNullException(nameof(request));
            if (chunkSize == 0) throw new ArgumentOutOfRangeException(nameof(chunkSize), "Field 'chunkSize' size must be at least 1");

            // The loop continues only while a page is full. With chunkSize 10, pages of 10, 10 and
            // 4 take three calls and yield 24 items. A total that is an exact multiple of the size
            // costs one extra call.
            do
            {
                protectedObjects = await SearchProtectedObjectAsync(request, chunkSize, page++, cancellationToken: cancellationToken);

                if (protectedObjects is not null)
                {
                    foreach (var protectedObject in protectedObjects)
                    {
                        yield return protectedObject;
                    }
                }
            }
            while (protectedObjects != null && protectedObjects.Count == chunkSize);
        }

        public async IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectsByDirectChildrenAsync(string guid, long? point_In_Time, uint size)
        {
            // A non-recursive search under the parent guid returns only direct children,
            // optionally at the given point in time.
            ProtectedObjectUserSearchRequest request = new ProtectedObjectUserSearchRequest()
            {
                Parent = new(){Guid = guid},
                PointInTime = point_In_Time,
                Recursive = false
            };

            // Starts at 0 because ++page increments before the call, so the first request is also
            // page 1.
            uint page = 0;
            IEnumerable<ProtectedObjectDetails> protectedObjects = new List<ProtectedObjectDetails>();
            // No cancellation token is passed to the search. Paging ends on a null or empty page,
            // or on one with fewer than size items.
            do
            {
                protectedObjects = await SearchProtectedObjectAsync(request, size, ++page);

                foreach (var protectedObject in protectedObjects.OrEmptyIfNull())
                {
                    yield return protectedObject;
                }
            }
            while (protectedObjects.OrEmptyIfNull().Any() && protectedObjects.Count() == size);
        }
    }
}
