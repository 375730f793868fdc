// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Microsoft.Graph
{
    /// <summary>
    /// Uploads a seekable stream to an upload session in slices: each slice is PUT to the session's
    /// (pre-authenticated) upload URL with a Content-Range header, in the ranges the service still
    /// expects; the final response carries the created item.
    /// </summary>
    public class LargeFileUploadTask<T>
    {
        private const int DefaultMaxSliceSize = 5 * 1024 * 1024;

        private readonly IBaseClient client;
        private readonly Stream uploadStream;
        private readonly int maxSliceSize;
        private IUploadSession session;
        private List<(long Begin, long End)> rangesRemaining;

        public LargeFileUploadTask(IUploadSession uploadSession, Stream uploadStream, int maxSliceSize = -1, IBaseClient baseClient = null)
        {
            session = uploadSession ?? throw new ArgumentNullException(nameof(uploadSession));
            if (string.IsNullOrEmpty(uploadSession.UploadUrl))
            {
                throw new ArgumentException("The upload session has no upload URL.", nameof(uploadSession));
            }

            this.uploadStream = uploadStream ?? throw new ArgumentNullException(nameof(uploadStream));
            if (!uploadStream.CanRead || !uploadStream.CanSeek)
            {
                throw new ArgumentException("Must provide a stream that can read and seek.", nameof(uploadStream));
            }

            this.maxSliceSize = maxSliceSize <= 0 ? DefaultMaxSliceSize : maxSliceSize;
            client = baseClient ?? new BaseClient(uploadSession.UploadUrl, (IAuthenticationProvider)null);
            TotalUploadLength = uploadStream.Length;
            rangesRemaining = GetRangesRemaining(session);
        }

        private long TotalUploadLength { get; }

        /// <summary>
        /// Uploads the remaining ranges; a failed pass refreshes the session state and tries again,
        /// up to <paramref name="maxTries"/> passes. <paramref name="progress"/> gets the bytes uploaded so far.
        /// </summary>
        public async Task<UploadResult<T>> UploadAsync(IProgress<long> progress = null, int maxTries = 3)
        {
            var exceptions = new List<Exception>();
            for (var attempt = 0; attempt < Math.Max(1, maxTries); attempt++)
            {
                foreach (var slice in GetSlices())
                {
                    UploadResult<T> result;
                    try
                    {
                        result = await UploadSliceAsync(slice.Begin, slice.End).ConfigureAwait(false);
                    }
                    catch (ServiceException exception)
                    {
                        exceptions.Add(exception);
                        break;
                    }

                    progress?.Report(slice.End + 1);
                    if (result.UploadSucceeded)
                    {
                        return result;
                    }

                    if (result.UploadSession != null)
                    {
                        session.NextExpectedRanges = result.UploadSession.NextExpectedRanges;
                        if (result.UploadSession.ExpirationDateTime != null)
                        {
                            session.ExpirationDateTime = result.UploadSession.ExpirationDateTime;
                        }
                    }
                }

                try
                {
                    await UpdateSessionStatusAsync().ConfigureAwait(false);
                }
                catch (ServiceException exception)
                {
                    exceptions.Add(exception);
                }

                if (rangesRemaining.Count == 0)
                {
                    break;
                }

                if (attempt + 1 < maxTries)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1))).ConfigureAwait(false);
                }
            }

            throw new ServiceException(
                new Error { Code = ErrorCodes.GeneralException, Message = "Upload failed too many times. See InnerException for list of exceptions that occured." },
                new AggregateException(exceptions));
        }

        private async Task UpdateSessionStatusAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, session.UploadUrl);
            request.Options.Set(HttpRequestMessageExtensions.SkipAuthenticationKey, true);
            using var response = await client.HttpProvider.SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw await ServiceException.FromResponseAsync(response).ConfigureAwait(false);
            }

            var state = await BaseRequest.ReadResponseAsync<UploadSessionState>(response, client.HttpProvider.Serializer).ConfigureAwait(false);
            if (state != null)
            {
                session.NextExpectedRanges = state.NextExpectedRanges;
                if (state.ExpirationDateTime != null)
                {
                    session.ExpirationDateTime = state.ExpirationDateTime;
                }
            }

            rangesRemaining = GetRangesRemaining(session);
        }

        private async Task<UploadResult<T>> UploadSliceAsync(long begin, long end)
        {
            var length = (int)(end - begin + 1);
            var buffer = new byte[length];
            uploadStream.Seek(begin, SeekOrigin.Begin);
            var read = 0;
            while (read < length)
            {
                var n = await uploadStream.ReadAsync(buffer.AsMemory(read, length - read)).ConfigureAwait(false);
                if (n == 0)
                {
                    break;
                }

                read += n;
            }

            using var request = new HttpRequestMessage(HttpMethod.Put, session.UploadUrl);
            request.Options.Set(HttpRequestMessageExtensions.SkipAuthenticationKey, true);
            request.Content = new ByteArrayContent(buffer, 0, read);
            request.Content.Headers.ContentRange = new ContentRangeHeaderValue(begin, begin + read - 1, TotalUploadLength);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(CoreConstants.MimeTypeNames.Application.Stream);

            using var response = await client.HttpProvider.SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw await ServiceException.FromResponseAsync(response).ConfigureAwait(false);
            }

            var serializer = client.HttpProvider.Serializer;
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                return new UploadResult<T>
                {
                    UploadSession = await BaseRequest.ReadResponseAsync<UploadSessionState>(response, serializer).ConfigureAwait(false),
                };
            }

            var result = new UploadResult<T>
            {
                ItemResponse = await BaseRequest.ReadResponseAsync<T>(response, serializer).ConfigureAwait(false),
                Location = response.Headers.Location,
            };
            if (!result.UploadSucceeded)
            {
                // 200/201 without a body or Location: the upload is complete all the same.
                result.Location = new Uri(session.UploadUrl);
            }

            return result;
        }

        private IEnumerable<(long Begin, long End)> GetSlices()
        {
            foreach (var range in rangesRemaining.ToList())
            {
                for (var begin = range.Begin; begin <= range.End; begin += maxSliceSize)
                {
                    yield return (begin, Math.Min(begin + maxSliceSize - 1, range.End));
                }
            }
        }

        private List<(long Begin, long End)> GetRangesRemaining(IUploadSession uploadSession)
        {
            var ranges = new List<(long Begin, long End)>();
            var expected = uploadSession.NextExpectedRanges?.ToList();
            if (expected == null || expected.Count == 0)
            {
                if (uploadSession.NextExpectedRanges == null)
                {
                    ranges.Add((0, TotalUploadLength - 1));
                }

                return ranges;
            }

            foreach (var range in expected)
            {
                var parts = range.Split('-');
                var begin = long.Parse(parts[0], CultureInfo.InvariantCulture);
                var end = parts.Length > 1 && !string.IsNullOrEmpty(parts[1])
                    ? long.Parse(parts[1], CultureInfo.InvariantCulture)
                    : TotalUploadLength - 1;
                if (begin <= end)
                {
                    ranges.Add((begin, Math.Min(end, TotalUploadLength - 1)));
                }
            }

            return ranges;
        }
    }
}
