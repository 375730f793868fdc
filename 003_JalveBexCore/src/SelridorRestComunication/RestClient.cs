using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestComunication.DTO;
using JalveBex.Core.SelridorRestComunication.DTO.Response;
using JalveBex.Core.SelridorRestComunication.Enum;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.SelridorRestComunication
{
    /// <summary>
    /// Dispose releases both HttpClient instances but not the handler. Both clients were created
    /// with disposeHandler set to false, so whoever supplies the handler keeps owning it and must
    /// keep it alive for as long as this client is in use.
    /// </summary>
    public sealed class RestClient : IRestClient, IDisposable
    {
        /// <summary>
        /// Client for ordinary JSON calls. These use the default ResponseContentRead completion, so
        /// its five-minute Timeout bounds the whole exchange, including buffering the response
        /// body.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Kept only so Details can check whether it is an AuthenticationHandler; both clients send
        /// through this same instance.
        /// </summary>
        private readonly HttpMessageHandler _handler;
        private readonly string _server;
        /// <summary>
        /// Second client on the same handler with a six-hour Timeout. GetStream, PutStream and
        /// PutStreamAsync use it so that large transfers are not cut off by the five-minute limit
        /// of _client.
        /// </summary>
        private readonly HttpClient _streamingClient;

        /// <summary>
        /// Accepts any HttpMessageHandler; when the handler is not an AuthenticationHandler,
        /// Details returns null. A null or empty server throws ArgumentException before either
        /// client is created, so no partly built instance ever exists.
        /// </summary>
        internal RestClient(string server, ILogger logger, HttpMessageHandler handler)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentException("Server property cannot be empty");
            }

            _server = server;
            Logger = logger;
            _handler = handler;
            // Passing false as disposeHandler lets both clients share the one handler. Disposing
            // either client leaves the handler usable by the other, and Dispose below never
            // releases it.
            _client = new HttpClient(handler, false) {Timeout = TimeSpan.FromMinutes(5)};
            _streamingClient = new HttpClient(handler, false) {Timeout = TimeSpan.FromHours(6)};
        }

        /// <summary>
        /// Public entry point that accepts only an AuthenticationHandler. The cast to
        /// HttpMessageHandler selects the internal constructor instead of recursing into this one,
        /// and guarantees that Details has something to return.
        /// </summary>
        public RestClient(string server, ILogger logger, AuthenticationHandler handler) : this(server, logger,
            (HttpMessageHandler) handler)
        {
        }

        /// <summary>
        /// Serilog logger used for every request trace. Verbose lines carry the correlation ID,
        /// while Debug and Error lines carry the method, address, status or parsed error details.
        /// </summary>
        private ILogger Logger { get; }

        /// <summary>
        /// Pattern match on the stored handler. Any handler other than an AuthenticationHandler,
        /// which only the internal constructor can supply, makes this return null.
        /// </summary>
        public AgentDetails Details
        {
            get
            {
                if (_handler is AuthenticationHandler agentHandler) return agentHandler.Details;
                return null;
            }
        }

        /// <summary>
        /// Headers copied onto every request by SetAdditionalHttpHeaders, each replacing any
        /// earlier value of the same key on that request. An X-Correlation-ID entry here is always
        /// overwritten by a fresh GUID. Most methods apply their per-call headers afterwards, so
        /// those replace these in turn. The dictionary is read on each send, so a change takes
        /// effect on the next call.
        /// </summary>
        public Dictionary<string, string> AdditionalHttpHeaders { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Sends a blocking DELETE and, on success, deserializes the whole body into
        /// RestResponseObject&lt;ErrorResponse&gt;. Every exception inside the try is caught,
        /// including the HttpRequestException from EnsureSuccessStatusCode and the
        /// AggregateException that Wait throws on a transport failure. The caller therefore gets
        /// null for any failure, and also for any status below 400 that is not a success. The Uri
        /// is built outside the try, so a malformed address still throws UriFormatException.
        /// </summary>
        public RestResponseObject<ErrorResponse> DeleteNullResponseStreamError(string url)
        {
            var address = new Uri($"https://{_server}/api/{url}");
            RestResponseObject<ErrorResponse> result = null;
            string content = null;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Delete, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                // TryGetValues leaves values null when the header is absent, which is why the
                // sequence goes through OrEmptyIfNull before FirstOrDefault. The same pattern
                // recurs around every send in this file.
                request.Headers.TryGetValues("X-Correlation-ID", out var values);
                Logger.Verbose("X-Correlation-ID: {xci}. DeleteNullResponseStreamError Request Sent: {address}",
                    values.OrEmptyIfNull().FirstOrDefault(), address);

                Logger.Debug("DeleteNullResponseStreamError Request Sent: {@method} {@address}", request.Method.Method,
                    address);
                // SendAsync followed by Wait and Result blocks the calling thread until the
                // response arrives. A transport failure surfaces from Wait as an
                // AggregateException rather than as a bare HttpRequestException.
                var responseMessage = _client.SendAsync(request);
                responseMessage.Wait();
                var response = responseMessage.Result;
                Logger.Debug("DeleteNullResponseStreamError Request Completed: {@clientResponseStatusCode}",
                    response.StatusCode);
                response.Headers.TryGetValues("X-Correlation-ID", out values);
                Logger.Verbose("X-Correlation-ID: {xci}. DeleteNullResponseStreamError Request Completed: {sc}",
                    values.OrEmptyIfNull().FirstOrDefault(), (int) response.StatusCode);

                // The body is read before the status check. SendAsync with the default completion
                // option has already buffered it, so WebExceptionHandling can read the same
                // content again below.
                var t = response.Content.ReadAsStringAsync();
                t.Wait();

                if (response.IsSuccessStatusCode)
                {
                    content = t.Result;
                    result = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);
                }
                else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // For 400 and above, the body is logged and EnsureSuccessStatusCode then
                    // throws. The general catch swallows that exception, so the method returns
                    // null.
                    WebExceptionHandling(response, HttpMethod.Delete.ToString(), address.ToString());
                    response.EnsureSuccessStatusCode();
                }

                return result;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                // Reached when a success body is not valid JSON for the target type. content holds
                // the raw body, so the log shows exactly what failed to parse, and result stays
                // null.
                Logger.ErrorWithSource(ex, "has thrown an exception", "RestClient", "DeleteNullResponseStreamError");
                Logger.Error("Http method: {@hm}", HttpMethod.Delete.ToString());
                Logger.Error("Endpoint: {@hm}", url);
                Logger.Error("Http response message: {@json}", content);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, "Request Error:");
            }

            return result;
        }

        /// <summary>
        /// Blocking DELETE that returns an empty RestResponseObject on success without reading the
        /// body. There is no try/catch here. Transport failures propagate as AggregateException
        /// from Wait, and statuses of 400 or more other than 401 end in the HttpRequestException
        /// thrown by EnsureSuccessStatusCode.
        /// </summary>
        public RestResponseObject<ErrorResponse> DeleteWithErrorResponse(string url, bool retry = true)
        {
            var restResponse = new RestResponseObject<ErrorResponse>();
            var address = new Uri($"https://{_server}/api/{url}");

            var request = new HttpRequestMessage(HttpMethod.Delete, address);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            SetAdditionalHttpHeaders(request);

            request.Headers.TryGetValues("X-Correlation-ID", out var v);
            Logger.Verbose("X-Correlation-ID: {xci}. DeleteWithErrorResponse Request Sent: {address}",
                v.OrEmptyIfNull().FirstOrDefault(), address);

            Logger.Debug("DeleteWithErrorResponse Request Sent: {@method} {@address}", request.Method.Method, address);
            var responseMessage = _client.SendAsync(request);
            responseMessage.Wait();
            var response = responseMessage.Result;
            Logger.Debug("DeleteWithErrorResponse Request Completed: {@clientResponseStatusCode}",
                response.StatusCode);
            response.Headers.TryGetValues("X-Correlation-ID", out v);
            Logger.Verbose("X-Correlation-ID: {xci}. DeleteWithErrorResponse Request Completed: {sc}",
                v.OrEmptyIfNull().FirstOrDefault(), (int) response.StatusCode);

            // On 401 the body is logged and the call repeats itself once with retry false; a
            // second 401 skips the recursion and returns an empty object without throwing.
            // Example: 401 then 200 returns the empty object from the recursive call, and 401 then
            // 401 also returns an empty object, with two error log entries.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                WebExceptionHandling(response, "DELETE", address.ToString());
                if (retry) return DeleteWithErrorResponse(url, false);
            }
            else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
            {
                var error = WebExceptionHandling(response, "POST", address.ToString());
                if (error != null)
                    return error;
                response.EnsureSuccessStatusCode();
            }

            return restResponse;
        }

        /// <summary>
        /// Async counterpart that loops instead of recursing. Each pass builds a new request,
        /// because HttpClient refuses to send an HttpRequestMessage twice. A 401 while retry is
        /// still true flips retry to false and goes round once more; every other path leaves the
        /// loop through the return at the bottom or through an exception.
        /// </summary>
        public async Task<RestResponseObject<ErrorResponse>> DeleteWithErrorResponseAsync(string url,
            bool retry = true)
        {
            while (true)
            {
                var result = new RestResponseObject<ErrorResponse>();
                var address = new Uri("https://" + _server + "/api/" + url);

                var request = new HttpRequestMessage(HttpMethod.Delete, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. DeleteWithErrorResponse Request Sent: {address}",
                    v.OrEmptyIfNull().FirstOrDefault(), address);
                Logger.Debug("DeleteWithErrorResponseAsync Request Sent: {@method} {@address}", request.Method.Method,
                    address);

                var responseMessage = await _client.SendAsync(request);
                Logger.Debug("DeleteWithErrorResponse Request Completed: {@clientResponseStatusCode}",
                    responseMessage.StatusCode);

                responseMessage.Headers.TryGetValues("X-Correlation-ID", out v);
                Logger.Verbose("X-Correlation-ID: {xci}. DeleteWithErrorResponse Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                // A 401 seen with retry already false skips the continue and reaches the return.
                // It yields the same empty object as a success.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    WebExceptionHandling(responseMessage, "DELETE", address.ToString());
                    if (retry)
                    {
                        retry = false;
                        continue;
                    }
                }
                else if ((int) responseMessage.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // HandleWebExceptionAsync only logs. The throw comes from
                    // EnsureSuccessStatusCode and reaches the caller as HttpRequestException,
                    // because this method has no catch.
                    await HandleWebExceptionAsync(responseMessage, "DELETE", address.ToString());
                    responseMessage.EnsureSuccessStatusCode();
                }

                return result;
            }
        }

        /// <summary>
        /// Builds upload headers for one element. Both length headers carry the full ElementSize,
        /// the display name passes through StringsUtils.RawUrlEncode before it is used as a header
        /// value, and QuickXorHash goes in unchanged. A missing SentReceivedTime stores null for
        /// its key, while a missing LastWriteTime stores "0". Each call returns a new dictionary,
        /// so the caller may change it freely.
        /// </summary>
        public Dictionary<string, string> GetElementHeaders(Element el)
        {
            var headers = new Dictionary<string, string>
            {
                {HttpHeaderKey.JALVEBEX_TOTAL_LENGTH, el.ElementSize.ToString()},
                {HttpHeaderKey.JALVEBEX_LENGTH, el.ElementSize.ToString()},
                {HttpHeaderKey.JALVEBEX_DISPLAY_NAME, StringsUtils.RawUrlEncode(el.DisplayName)}
            };
            headers.Add(HttpHeaderKey.JALVEBEX_SENT_RECEIVED_TIME,
                el.SentReceivedTime.HasValue ? el.SentReceivedTime.Value.ToString() : null);
            headers.Add(HttpHeaderKey.JALVEBEX_MODIFICATION_TIME,
                (el.LastWriteTime == null ? 0 : el.LastWriteTime.Value).ToString());
            headers.Add(HttpHeaderKey.JALVEBEX_HASH_QUICKXORHASH, el.QuickXorHash);

            return headers;
        }

        /// <summary>
        /// Opens a download on the streaming client and hands back the response body stream without
        /// reading it. HttpCompletionOption.ResponseHeadersRead makes SendAsync complete as soon as
        /// the headers arrive, so the body transfers as the caller reads it, under the six-hour
        /// timeout. The caller owns the returned stream. Headers passed in override
        /// AdditionalHttpHeaders, and null means no extra headers.
        /// </summary>
        public Stream GetStream(string url, Dictionary<string, string> headers)
        {
            // The address stays a string here and is parsed by the HttpRequestMessage constructor,
            // so a malformed value throws at that point. Unlike the JSON calls, no Accept header
            // is added.
            var address = $@"https://{_server}/api/{url}";

            var request = new HttpRequestMessage(HttpMethod.Get, address);
            SetAdditionalHttpHeaders(request);

            if (headers != null)
                foreach (var header in headers)
                    SetHeadersKey(request, header.Key, header.Value);

            request.Headers.TryGetValues("X-Correlation-ID", out var values);
            Logger.Verbose("X-Correlation-ID: {xci}. GetStream Request Sent: {address}",
                values.OrEmptyIfNull().FirstOrDefault(), address);

            // Result blocks until the headers arrive. On a transport failure it throws
            // AggregateException wrapping the HttpRequestException.
            var responseMessage = _streamingClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                .Result;

            responseMessage.Headers.TryGetValues("X-Correlation-ID", out values);
            Logger.Verbose("X-Correlation-ID: {xci}. GetStream Request Completed: {sc}",
                values.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

            if (responseMessage.IsSuccessStatusCode)
            {
                var getStreamFunc = responseMessage.Content.ReadAsStreamAsync();
                getStreamFunc.Wait();
                return getStreamFunc.Result;
            }

            // With ResponseHeadersRead the error body has not been read yet, so
            // WebExceptionHandling reads it from the connection to log it. EnsureSuccessStatusCode
            // then throws HttpRequestException for the non-success status.
            WebExceptionHandling(responseMessage, HttpMethod.Get.ToString(), address);
            responseMessage.EnsureSuccessStatusCode();
            return null;
        }

        /// <summary>
        /// Blocking POST that sends requestBody as UTF-8 application/json. On success the response
        /// body is not read and an empty RestResponseObject is returned. Nothing is caught here:
        /// transport errors surface as AggregateException, and statuses of 400 or more other than
        /// 401 surface as HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        public RestResponseObject<ErrorResponse> PostWithErrorResponse<RequestType>(
            string url, RequestType requestBody, Dictionary<string, string> headers, bool retry = true)
        {
            var restResponse = new RestResponseObject<ErrorResponse>();
            var address = new Uri($"https://{_server}/api/{url}");
            var request = new HttpRequestMessage(HttpMethod.Post, address);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            SetAdditionalHttpHeaders(request);

            // Per-call headers go on after SetAdditionalHttpHeaders, so a key given here replaces
            // the configured value, including X-Correlation-ID.
            if (headers != null)
                foreach (var header in headers)
                    SetHeadersKey(request, header.Key, header.Value);

            // Serialization uses JsonConvert's default settings. A null requestBody skips this
            // step, and the request then carries no content at all.
            if (requestBody != null)
            {
                var json = JsonConvert.SerializeObject(requestBody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            request.Headers.TryGetValues("X-Correlation-ID", out var v);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Sent: {address}",
                v.OrEmptyIfNull().FirstOrDefault(),
                address);
            var SendAsync = _client.SendAsync(request);
            SendAsync.Wait();
            var response = SendAsync.Result;
            response.Headers.TryGetValues("X-Correlation-ID", out v);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Completed: {sc}",
                v.OrEmptyIfNull().FirstOrDefault(), (int) response.StatusCode);

            // The retry rebuilds the whole request from url, requestBody and headers, serializing
            // the body a second time. A second 401 returns the empty restResponse.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                WebExceptionHandling(response, HttpMethod.Post.ToString(), address.ToString());
                if (retry)
                    return PostWithErrorResponse(url, requestBody, headers, false);
            }
            else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
            {
                var error = WebExceptionHandling(response, "POST", address.ToString());
                if (error != null)
                    return error;
                response.EnsureSuccessStatusCode();
            }

            return restResponse;
        }

        /// <summary>
        /// Same flow as PostWithErrorResponse but awaited, so transport failures arrive as
        /// HttpRequestException rather than AggregateException. The error branches still log
        /// through the blocking WebExceptionHandling, which only waits on the already buffered
        /// body.
        /// </summary>
        public async Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync<RequestType>(
            string url, RequestType requestBody, Dictionary<string, string> headers, bool retry = true)
        {
            var result = new RestResponseObject<ErrorResponse>();
            var address = new Uri($"https://{_server}/api/{url}");
            var request = new HttpRequestMessage(HttpMethod.Post, address);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            SetAdditionalHttpHeaders(request);

            if (headers != null)
                foreach (var header in headers)
                    SetHeadersKey(request, header.Key, header.Value);

            if (requestBody != null)
            {
                var json = JsonConvert.SerializeObject(requestBody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            request.Headers.TryGetValues("X-Correlation-ID", out var v);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Sent: {address}",
                v.OrEmptyIfNull().FirstOrDefault(),
                address);
            var response = await _client.SendAsync(request);
            response.Headers.TryGetValues("X-Correlation-ID", out v);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Completed: {sc}",
                v.OrEmptyIfNull().FirstOrDefault(), (int) response.StatusCode);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                WebExceptionHandling(response, "POST", address.ToString());
                if (retry)
                    return await PostWithErrorResponseAsync(url, requestBody, headers, false);
            }
            else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
            {
                var error = WebExceptionHandling(response, "POST", address.ToString());
                if (error != null)
                    return error;
                response.EnsureSuccessStatusCode();
            }

            return result;
        }

        /// <summary>
        /// POST with no body and no per-call headers. Its retry defaults to false, unlike the
        /// generic overload, so a 401 is logged and returned as an empty response unless the caller
        /// passes true.
        /// </summary>
        public Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync(string url, bool retry = false)
        {
            return PostWithErrorResponseAsync<object>(url, null, null, retry);
        }

        /// <summary>
        /// Blocking upload that sends fileStream as the raw PUT body on the streaming client and
        /// returns the deserialized RestResponseObject&lt;ResponseType&gt;. A seekable stream is
        /// wrapped in StreamContent, and any other stream goes to UnbufferingStreamContent together
        /// with fileSize. A null stream sends a PUT with no body. JSON errors and
        /// HttpRequestException, including the throw from EnsureSuccessStatusCode, are caught and
        /// the method returns null. A transport failure or cancellation raised through Wait arrives
        /// as AggregateException and is not caught.
        /// </summary>
        public RestResponseObject<ResponseType> PutStream<ResponseType>(Dictionary<string, string> headers,
            long fileSize, Stream fileStream, string url, CancellationToken cancellationToken)
        {
            RestResponseObject<ResponseType> response = null;
            string json = null;

            try
            {
                var address = $"https://{_server}/api/{url}";

                var request = new HttpRequestMessage(HttpMethod.Put, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                if (headers != null)
                    foreach (var header in headers)
                        SetHeadersKey(request, header.Key, header.Value);

                HttpContent fileStreamContent = null;

                if (fileStream != null)
                {
                    if (fileStream.CanSeek)
                        fileStreamContent = new StreamContent(fileStream);
                    else
                        fileStreamContent = new UnbufferingStreamContent(fileStream,
                            4194304, fileSize);

                    // Content-Type is a content header, so it goes through the HttpContent
                    // overload of SetHeadersKey; adding it to the request headers would throw.
                    SetHeadersKey(fileStreamContent, "Content-Type", "multipart/form-data");

                    // Any Expect header already on the request, for example one from the per-call
                    // headers, is removed and replaced with an empty value.
                    SetHeadersKey(request, "Expect", "");

                    request.Content = fileStreamContent;
                }

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Sent: {address}",
                    v.OrEmptyIfNull().FirstOrDefault(),
                    address);
                // ResponseContentRead buffers the whole response before the task completes.
                // cancellationToken can abort both the upload and that read.
                var responseFunc = _streamingClient.SendAsync(request, HttpCompletionOption.ResponseContentRead,
                    cancellationToken);

                responseFunc.Wait();
                var clientResponse = responseFunc.Result;
                clientResponse.Headers.TryGetValues("X-Correlation-ID", out v);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int) clientResponse.StatusCode);

                var t = clientResponse.Content.ReadAsStringAsync();
                t.Wait();
                json = t.Result;

                // A 2xx response whose JSON carries a non-zero ErrorCode is logged but still
                // returned as a success, so callers must check ErrorCode themselves.
                if (clientResponse.IsSuccessStatusCode)
                {
                    response = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(json);

                    if (response != null && response.ErrorCode != 0)
                        LogErrorResponse(json, address, "PUT");
                }
                else if ((int) clientResponse.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // For 400 and above, the body is logged and then EnsureSuccessStatusCode
                    // throws HttpRequestException, which the catch below turns into a null return.
                    var error = WebExceptionHandling(clientResponse, HttpMethod.Put.ToString(), address);
                    if (error != null)
                    {
                        response = new RestResponseObject<ResponseType>();
                        response.ErrorCode = error.ErrorCode;
                        return response;
                    }
                    else
                    {
                        clientResponse.EnsureSuccessStatusCode();
                    }
                }
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException ||
                                       ex is HttpRequestException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "PutStream",
                    HttpMethod.Put,
                    url, json);
            }

            return response;
        }

        /// <summary>
        /// Async variant of PutStream that wraps the stream content in a MultipartFormDataContent
        /// part named "file" with fileName, rather than sending the raw stream as the body.
        /// Awaiting unwraps exceptions, so a transport failure arrives as HttpRequestException, is
        /// caught, and yields null. A cancelled token surfaces as TaskCanceledException and
        /// propagates to the caller.
        /// </summary>
        public async Task<RestResponseObject<ResponseType>> PutStreamAsync<ResponseType>(Dictionary<string, string>
                headers, string fileName,
            long fileSize, Stream fileStream, string url, CancellationToken cancellationToken)
        {
            RestResponseObject<ResponseType> restResponse = null;
            string json = null;

            try
            {
                var address = $"https://{_server}/api/{url}";

                var request = new HttpRequestMessage(HttpMethod.Put, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                if (headers != null)
                    foreach (var header in headers)
                        SetHeadersKey(request, header.Key, header.Value);

                HttpContent fileStreamContent = null;

                if (fileStream != null)
                {
                    if (fileStream.CanSeek)
                        fileStreamContent = new StreamContent(fileStream);
                    else
                        fileStreamContent = new UnbufferingStreamContent(fileStream,
                            4194304, fileSize);

                    // This multipart/form-data Content-Type is set on the inner part. The
                    // MultipartFormDataContent created below carries its own Content-Type with a
                    // boundary, so this header travels inside the multipart body.
                    SetHeadersKey(fileStreamContent, "Content-Type", "multipart/form-data");

                    SetHeadersKey(request, "Expect", "");

                    request.Content = new MultipartFormDataContent {{fileStreamContent, "file", fileName}};
                }

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Sent: {address}",
                    v.OrEmptyIfNull().FirstOrDefault(),
                    address);
                var clientResponse = await _streamingClient.SendAsync(
                    request, HttpCompletionOption.ResponseContentRead, cancellationToken);

                clientResponse.Headers.TryGetValues("X-Correlation-ID", out v);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int) clientResponse.StatusCode);

                json = await clientResponse.Content.ReadAsStringAsync();

                if (clientResponse.IsSuccessStatusCode)
                {
                    restResponse = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(json);

                    if (restResponse != null && restResponse.ErrorCode != 0)
                        LogErrorResponse(json, address, "PUT");
                }
                else if ((int) clientResponse.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // As in PutStream, a response of 400 or above is logged, and
                    // EnsureSuccessStatusCode then throws HttpRequestException, which the catch
                    // turns into a null return.
                    var error = WebExceptionHandling(clientResponse, HttpMethod.Put.ToString(), address);
                    if (error != null)
                    {
                        restResponse = new RestResponseObject<ResponseType>();
                        restResponse.ErrorCode = error.ErrorCode;
                        return restResponse;
                    }
                    else
                    {
                        clientResponse.EnsureSuccessStatusCode();
                    }
                }
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException ||
                                       ex is HttpRequestException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "PutStreamAsync",
                    HttpMethod.Put, url, json);
            }

            return restResponse;
        }

        /// <summary>
        /// Blocking PUT of a JSON body whose response body is always read. For 400 and above, a
        /// structured error in the body is returned directly. Otherwise the failure is logged and
        /// EnsureSuccessStatusCode throws, and this method does not catch it. A status below 400
        /// that is neither a success nor 401 returns null.
        /// </summary>
        public RestResponseObject<ErrorResponse> PutWithErrorResponse<RequestType>(string url, RequestType requestBody,
            Dictionary<string, string> headers, bool retry = true)
        {
            RestResponseObject<ErrorResponse> response = null;

            var address = new Uri($"https://{_server}/api/{url}");

            string json = null;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Put, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                if (headers != null)
                    foreach (var header in headers)
                        SetHeadersKey(request, header.Key, header.Value);

                if (requestBody != null)
                {
                    var body = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. PutWithErrorResponse Request Sent: {address}",
                    v.OrEmptyIfNull().FirstOrDefault(),
                    address);
                var sendFunc = _client.SendAsync(request);
                sendFunc.Wait();
                var responseMessage = sendFunc.Result;
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out v);
                Logger.Verbose("X-Correlation-ID: {xci}. PutWithErrorResponse Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                var t = responseMessage.Content.ReadAsStringAsync();
                t.Wait();
                json = t.Result;

                if (responseMessage.IsSuccessStatusCode)
                {
                    // A 204 gets a fresh empty object rather than a parse of its empty body, so
                    // that any success status returns a non-null value.
                    if (responseMessage.StatusCode != HttpStatusCode.NoContent)
                        response = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(json);
                    else
                        response = new RestResponseObject<ErrorResponse>();
                }

                // A 401 discards the work above and resends the same url, body and headers once
                // with retry false. A second 401 returns null, because response is only set for
                // success statuses.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    WebExceptionHandling(responseMessage, "PUT", address.ToString());
                    if (retry)
                        return PutWithErrorResponse(url, requestBody, headers, false);
                }
                else if ((int) responseMessage.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // The error body is parsed first. A body that yields non-null Content and a
                    // non-zero ErrorCode counts as a structured error and is returned to the
                    // caller as is. A body that is not JSON throws JsonReaderException, which is
                    // caught below, so the method returns null without ever reaching
                    // EnsureSuccessStatusCode.
                    var error = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(json);
                    if (error != null && error.Content != null && error.ErrorCode != 0)
                    {
                        LogErrorResponse(json, url, "PUT");
                        return error;
                    }

                    error = WebExceptionHandling(responseMessage, "PUT", address.ToString());
                    if (error != null)
                        return error;
                    responseMessage.EnsureSuccessStatusCode();
                }

                return response;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", "RestClient", "PutWithErrorResponse");
                Logger.Error("Http method: {@hm}", HttpMethod.Put.ToString());
                Logger.Error("Endpoint: {@hm}", url);
                Logger.Error("Http response message: {@json}", json);
            }

            return response;
        }

        /// <summary>
        /// Awaited version of PutWithErrorResponse with an optional cancellation token that falls
        /// back to CancellationToken.None. JSON failures are logged and return default, which is
        /// null for this reference type. HttpRequestException from EnsureSuccessStatusCode and
        /// cancellation exceptions reach the caller.
        /// </summary>
        public async Task<RestResponseObject<ErrorResponse>> PutWithErrorResponseAsync<TRequest>(
            string url, TRequest requestBody, Dictionary<string, string> headers, bool retry = true,
            CancellationToken? cancellationToken = null)
        {
            var address = new Uri("https://" + _server + "/api/" + url);
            string content = null;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Put, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                        SetHeadersKey(request, key, value);
                }

                if (requestBody != null)
                {
                    var json = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // The token, when given, can cancel the send and the buffering of the response.
                // The later body read does not take it.
                var response = await _client.SendAsync(request, cancellationToken ?? CancellationToken.None);
                content = await response.Content.ReadAsStringAsync();

                RestResponseObject<ErrorResponse> result = null;

                if (response.IsSuccessStatusCode)
                {
                    result = response.StatusCode != HttpStatusCode.NoContent
                        ? JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content)
                        : new RestResponseObject<ErrorResponse>();
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await HandleWebExceptionAsync(response, "PUT", address.ToString());
                    // The retry forwards the same cancellationToken, so one cancellation covers
                    // both attempts.
                    if (retry)
                        return await PutWithErrorResponseAsync(url, requestBody, headers, false, cancellationToken);
                }
                else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // Same structured-error check as the blocking version. A non-JSON body throws
                    // JsonReaderException here, and the method then returns default.
                    var error = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);
                    if (error?.Content != null && error.ErrorCode != 0)
                    {
                        LogErrorResponse(content, url, "PUT");
                        return error;
                    }

                    await HandleWebExceptionAsync(response, "PUT", address.ToString());
                    response.EnsureSuccessStatusCode();
                }

                return result;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "PutWithErrorResponseAsync",
                    HttpMethod.Put, url, content);
            }

            return default;
        }

        /// <summary>
        /// Network and HTTP failures are logged by the general catch. The caller then receives a
        /// Response with no content and ErrorCode UnexpectedErrorHasOccurred.
        /// </summary>
        public RestResponseObject<ResponseType> SendSelridorRequest<ResponseType, RequestType>(string url,
            HttpMethod method, RequestType requestBody, Dictionary<string, string> headers)
        {
            // Response starts as an empty object so that every error path has something to return.
            // On success it is replaced outright by the deserialized body rather than filled in.
            var Response = new RestResponseObject<ResponseType>();
            var address = new Uri(string.Format("https://{0}/api/{1}", _server, url));
            string json = null;

            try
            {
                var request = new HttpRequestMessage(method, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                if (headers != null)
                    foreach (var header in headers)
                        SetHeadersKey(request, header.Key, header.Value);

                if (requestBody != null)
                {
                    var body = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. SendSelridorRequest Request Sent: {@method} {address}",
                    v.OrEmptyIfNull().FirstOrDefault(), method.Method,
                    address);
                var SendRequest = _client.SendAsync(request);
                SendRequest.Wait();
                var clientResponse = SendRequest.Result;
                clientResponse.Headers.TryGetValues("X-Correlation-ID", out v);
                Logger.Verbose("X-Correlation-ID: {xci}. SendSelridorRequest Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int) clientResponse.StatusCode);

                var t = clientResponse.Content.ReadAsStringAsync();
                t.Wait();
                Logger.Debug("Response Received: HTTP CODE:{statusCode}", (int) clientResponse.StatusCode);

                if (clientResponse.IsSuccessStatusCode)
                {
                    json = t.Result;
                    Response = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(json);
                }
                else if ((int) clientResponse.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // This method has no 401 retry; a 401 is handled like any other status of 400
                    // or more. The body is logged before EnsureSuccessStatusCode throws.
                    var error = WebExceptionHandling(clientResponse, method.Method, address.ToString());
                    if (error != null)
                    {
                        Response.ErrorCode = error.ErrorCode;
                        return Response;
                    }
                    else
                    {
                        clientResponse.EnsureSuccessStatusCode();
                    }
                }

                return Response;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                // A parse failure on a success body leaves the initial empty Response, with
                // ErrorCode untouched, as the return value.
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "SendSelridorRequest",
                    method.Method, url, json);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Request Error");
                Response.ErrorCode = (int) SelridorErrorCodes.UnexpectedErrorHasOccurred;
            }

            return Response;
        }

        /// <summary>
        /// Blocking call that deserializes the response body directly into ResponseType, with no
        /// RestResponseObject wrapper. Every failure ends in default(ResponseType). JSON errors are
        /// logged through ErrorWithSource, and all other exceptions, including HTTP errors from
        /// EnsureSuccessStatusCode, only at Debug level. A 401 is retried once, and a status below
        /// 400 that is not a success also gives default.
        /// </summary>
        public ResponseType SendRequest<ResponseType, RequestType>(string url, HttpMethod method, RequestType requestBody, Dictionary<string, string> headers, bool retry = true)
        {
            Uri address = new Uri("https://" + _server + "/api/" + url);
            ResponseType result = default;
            string json = null;

            try

            {
                var request = new HttpRequestMessage(method, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);


                if (headers != null)
                    foreach (var header in headers)
                        SetHeadersKey(request, header.Key, header.Value);

                if (requestBody != null)
                {
                    var body = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequest Request Sent: {@method} {address}", v.OrEmptyIfNull().FirstOrDefault(), method.Method,
                    address);

                var Response = _client.SendAsync(request);
                Response.Wait();
                var clientResponse = Response.Result;
                clientResponse.Headers.TryGetValues("X-Correlation-ID", out v);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequest Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int)clientResponse.StatusCode);

                var t = clientResponse.Content.ReadAsStringAsync();
                t.Wait();

                if (clientResponse.IsSuccessStatusCode)
                {
                    json = t.Result;
                    result = JsonConvert.DeserializeObject<ResponseType>(json);
                }
                else if (clientResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    WebExceptionHandling(clientResponse, method.Method, address.ToString());
                    if (retry)
                        return SendRequest<ResponseType, RequestType>(url, method, requestBody, headers, false);
                }
                else if ((int) clientResponse.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    WebExceptionHandling(clientResponse, method.Method, address.ToString());
                    clientResponse.EnsureSuccessStatusCode();
                }

                return result;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "SendRequest",
                    method.Method, url, json);
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Request Error: {message}", e.Message);
            }

            return result;
        }

        /// <summary>
        /// Awaited counterpart of SendRequest with the same result rules. Its type parameters are
        /// ordered request first and response second, the reverse of SendRequest.
        /// </summary>
        public async Task<TResponse> SendRequestAsync<TRequest, TResponse>(string url, HttpMethod method,
            TRequest requestBody, Dictionary<string, string> headers, bool retry = true,
            CancellationToken? cancellationToken = null)
        {
            var address = new Uri("https://" + _server + "/api/" + url);
            TResponse result = default;
            string json = null;

            try
            {
                var request = new HttpRequestMessage(method, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);


                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                        SetHeadersKey(request, key, value);
                }

                if (requestBody != null)
                {
                    var body = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                Logger.Debug("SendRequestAsync Request Sent: {@method} {@address}", method.Method, address);
                var response = await _client.SendAsync(request);
                // The body is read before the status check. On success it is parsed; on failure
                // HandleWebExceptionAsync reads the buffered copy again.
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    json = content;
                    result = JsonConvert.DeserializeObject<TResponse>(json);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await HandleWebExceptionAsync(response, method.Method, address.ToString());
                    if (retry)
                    {
                        return await SendRequestAsync<TRequest, TResponse>(url, method, requestBody, headers, false,
                            cancellationToken);
                    }
                }
                else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    await HandleWebExceptionAsync(response, method.Method, address.ToString());
                    response.EnsureSuccessStatusCode();
                }

                return result;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "SendRequestAsync",
                    method.Method, url, json);
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Request Error: {message}", e.Message);
            }

            return result;
        }

        /// <summary>
        /// Awaited call that deserializes a success body into a
        /// SelridorCollection&lt;TResponse&gt;. It returns null on any failure and for a status
        /// below 400 that is not a success. The request and response are disposed by their using
        /// blocks. Unlike the other methods, it asks for
        /// HttpContentType.CONTENT_TYPE_VDN_JALVEBEX_V1_JSON in Accept and uses the SetHeaders and
        /// SetContent extensions for headers and body.
        /// </summary>
        public async Task<SelridorCollection<TResponse>> SendRequestWithSelridorCollectionResponseAsync<TResponse, TRequest>(
            string endpoint,
            HttpMethod method,
            TRequest body = default,
            Dictionary<string, string> headers = null,
            bool retry = true)
        {
            SelridorCollection<TResponse> collection = null;
            string json = null;

            try
            {
                var address = new Uri($"https://{_server}/api/{endpoint}");

                using (var request = new HttpRequestMessage(method, address))
                {
                    request.Headers.Accept.Add(
                        new MediaTypeWithQualityHeaderValue(HttpContentType.CONTENT_TYPE_VDN_JALVEBEX_V1_JSON));
                    // SetHeaders runs before SetAdditionalHttpHeaders here, the reverse of the
                    // other methods. A request header it places under a key that also appears in
                    // AdditionalHttpHeaders is replaced by the additional value, and the
                    // correlation ID is always a fresh GUID.
                    request.SetHeaders(headers);
                    SetAdditionalHttpHeaders(request);
                    request.SetContent(body);

                    request.Headers.TryGetValues("X-Correlation-ID", out var values);
                    Logger.Verbose("X-Correlation-ID: {xci}. SendRequestWithSelridorCollectionResponseAsync Request Sent: {address}",
                        values.OrEmptyIfNull().FirstOrDefault(), address);
                    using (var response = await _client.SendAsync(request))
                    {
                        response.Headers.TryGetValues("X-Correlation-ID", out values);
                        Logger.Verbose("X-Correlation-ID: {xci}. SendRequestWithSelridorCollectionResponseAsync Request Completed: {sc}",
                            values.OrEmptyIfNull().FirstOrDefault(), (int) response.StatusCode);

                        if (response.IsSuccessStatusCode)
                        {
                            json = await response.Content.ReadAsStringAsync();
                            collection = JsonConvert.DeserializeObject<SelridorCollection<TResponse>>(json);
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Only this method waits before retrying a 401. The retry runs while
                            // the first response is still inside its using block, so that response
                            // is disposed only after the retry returns.
                            WebExceptionHandling(response, method.Method, address.ToString());
                            if (retry)
                            {
                                // Task.Delay waits five seconds without blocking the calling
                                // thread.
                                await Task.Delay(TimeSpan.FromSeconds(5));
                                return await this.SendRequestWithSelridorCollectionResponseAsync<TResponse, TRequest>(
                                    endpoint,
                                    method, body, headers, false);
                            }
                        }
                        else if ((int) response.StatusCode >= (int) HttpStatusCode.BadRequest)
                        {
                            WebExceptionHandling(response, method.Method, address.ToString());
                            response.EnsureSuccessStatusCode();
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient", "SendRequestWithSelridorCollectionResponseAsync",
                    method.Method, endpoint, json);
            }
            catch (Exception e)
            {
                // Non-JSON failures, including HttpRequestException from EnsureSuccessStatusCode,
                // are logged with their source and swallowed, and collection is still null.
                Logger.ErrorWithSource(e, "has thrown an exception", "RestClient", "SendRequestWithSelridorCollectionResponseAsync");
            }

            return collection;
        }

        /// <summary>
        /// Blocking call returning a RestResponseObject&lt;ResponseType&gt; whose Content is set
        /// from the parsed success body, or whose ErrorCode and ErrorResponse are set from a
        /// structured error body. Unlike its neighbours, it does not swallow failures: parse errors
        /// are rethrown as a plain Exception, and every other failure as an Exception wrapping the
        /// original.
        /// </summary>
        public RestResponseObject<ResponseType> SendRequestWithRestResponse<ResponseType, RequestType>(
            string url,
            HttpMethod method,
            RequestType requestBody,
            Dictionary<string, string> headers,
            bool retry = true, CancellationToken? cancellationToken = null)
        {
            // Response is returned on both the error and success paths. result is kept separate so
            // that Content is only set after parsing has succeeded.
            var Response = new RestResponseObject<ResponseType>();
            var address = new Uri($"https://{_server}/api/{url}");
            ResponseType result = default;
            // content starts as the empty string, so a failure before the body is read logs an
            // empty message rather than null.
            string content = string.Empty;

            try
            {
                var request = new HttpRequestMessage(method, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);


                if (headers != null)
                    foreach (var header in headers)
                        SetHeadersKey(request, header.Key, header.Value);

                if (requestBody != null)
                {
                    var body = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                request.Headers.TryGetValues("X-Correlation-ID", out var v);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequestWithRestResponse Request Sent: {@method} {address}",
                    v.OrEmptyIfNull().FirstOrDefault(), method.Method,
                    address);

                var responseFunc = _client.SendAsync(request, cancellationToken ?? CancellationToken.None);
                responseFunc.Wait();
                var clientResponse = responseFunc.Result;
                // The body is read right after the response arrives and is copied into content
                // before the status branches. This lets the JSON catch log the body even when
                // parsing it is what failed.
                var contentFunc = clientResponse.Content.ReadAsStringAsync();
                contentFunc.Wait();
                clientResponse.Headers.TryGetValues("X-Correlation-ID", out v);
                // This completion is logged at Information level, above the Debug level the other
                // methods use for the same event.
                Logger.Information("SendRequestWithRestResponse Request Completed: {@responseMessageStatusCode}",
                    clientResponse.StatusCode);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequestWithRestResponse Request Completed: {sc}",
                    v.OrEmptyIfNull().FirstOrDefault(), (int)clientResponse.StatusCode);

                {
                    content = contentFunc.Result;
                    if (clientResponse.IsSuccessStatusCode)
                    {
                        result = JsonConvert.DeserializeObject<ResponseType>(content);
                    }
                    else if (clientResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 is retried once, with cancellationToken passed on. A second 401
                        // falls through to the end and returns a response with default Content and
                        // ErrorCode untouched.
                        WebExceptionHandling(clientResponse, method.Method, address.ToString());
                        if (retry)
                            return SendRequestWithRestResponse<ResponseType, RequestType>(url, method, requestBody,
                                headers, false, cancellationToken);
                    }
                    else if ((int) clientResponse.StatusCode >= (int) HttpStatusCode.BadRequest)
                    {
                        //always try to deserialize ErrorResponse
                        var error = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);
                        // Example: a 404 whose body parses with non-null Content and ErrorCode 5
                        // returns a response carrying ErrorCode 5 and that Content as
                        // ErrorResponse, with Content left default. A non-JSON error body throws
                        // JsonReaderException instead and ends in the rethrow below.
                        if (error != null && error.Content != null && error.ErrorCode != 0)
                        {
                            Response.ErrorCode = error.ErrorCode;
                            Response.ErrorResponse = error.Content;
                            LogErrorResponse(content, url, method.Method);
                            return Response;
                        }
                        else
                        {
                            error = WebExceptionHandling(clientResponse, method.Method, address.ToString());
                            if (error != null)
                            {
                                Response.ErrorCode = error.ErrorCode;
                                Response.ErrorResponse = error.Content;
                                return Response;
                            }

                            // With no structured error, EnsureSuccessStatusCode throws
                            // HttpRequestException. The general catch then wraps it with the
                            // message "Server HTTP call failed:".
                            clientResponse.EnsureSuccessStatusCode();
                        }
                    }

                    Response.Content = result;
                    return Response;
                }
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient",
                    "SendRequestWithRestResponse",
                    method.Method, url, content);
                // This throw is not caught by the catch (Exception e) below, because a catch
                // clause does not cover exceptions thrown from a sibling catch of the same try.
                // Callers therefore see this message and not the wrapped form.
                throw new Exception("Serialization or deserialization JSON failed");
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "Request Error", "RestClient", "SendRequestWithSelridorCollectionResponseAsync");
                // Wraps transport failures (AggregateException from Wait), HTTP errors and
                // cancellation alike, keeping the original exception as InnerException.
                throw new Exception("Server HTTP call failed:", e);
            }
        }

        /// <summary>
        /// Awaited counterpart of SendRequestWithRestResponse that returns a RestResponseObject
        /// instead of throwing. Parse failures return the response as built so far. Other
        /// exceptions return either the error stored in the exception's Data under "Error" or an
        /// empty response. Its request and response type parameters are in the opposite order from
        /// the blocking version.
        /// </summary>
        public async Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(
            string url, HttpMethod method, TRequest requestBody, Dictionary<string, string> headers,
            bool retry = true, CancellationToken? cancellationToken = null)
        {
            var response = new RestResponseObject<TResponse>();
            var address = new Uri("https://" + _server + "/api/" + url);
            TResponse result = default;
            string content = null;

            try
            {
                var request = new HttpRequestMessage(method, address);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(request);

                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                        SetHeadersKey(request, key, value);
                }

                if (requestBody != null)
                {
                    var body = JsonConvert.SerializeObject(requestBody);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                Logger.Debug("SendRequestWithRestResponseAsync Request Sent: {@method} {@address}", method.Method,
                    address);
                var clientResponse = await _client.SendAsync(request, cancellationToken ?? CancellationToken.None);
                content = await clientResponse.Content.ReadAsStringAsync();
                Logger.Debug("SendRequestWithRestResponseAsync Request Completed: {@clientResponseStatusCode}",
                    clientResponse.StatusCode);

                if (clientResponse.IsSuccessStatusCode)
                {
                    result = JsonConvert.DeserializeObject<TResponse>(content);
                }
                else if (clientResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await HandleWebExceptionAsync(clientResponse, method.Method, address.ToString());
                    if (retry)
                    {
                        return await SendRequestWithRestResponseAsync<TRequest, TResponse>(url, method, requestBody,
                            headers, false);
                    }
                }
                else if ((int) clientResponse.StatusCode >= (int) HttpStatusCode.BadRequest)
                {
                    // A non-JSON error body throws JsonReaderException here. The JSON catch below
                    // then returns the empty response without HandleWebExceptionAsync logging the
                    // status.
                    var error = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);
                    if (error?.Content != null && error.ErrorCode != 0)
                    {
                        response.ErrorCode = error.ErrorCode;
                        response.ErrorResponse = error.Content;
                        LogErrorResponse(content, url, method.Method);
                        return response;
                    }

                    // Without a structured error, the response is logged and
                    // EnsureSuccessStatusCode throws. The general catch below then decides what is
                    // returned.
                    await HandleWebExceptionAsync(clientResponse, method.Method, address.ToString());
                    clientResponse.EnsureSuccessStatusCode();
                }

                // Content is assigned only here, so every early return leaves it default,
                // including a second 401 that falls through.
                response.Content = result;
                return response;
            }
            catch (Exception ex) when (ex is JsonSerializationException || ex is JsonReaderException)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception" +
                                           "\nHttp method: {@hm}" +
                                           "\nEndpoint: {@hm}" +
                                           "\nHttp response message: {@json}", "RestClient",
                    "SendRequestWithRestResponseAsync",
                    method.Method, url, content);
                // Returns response as it stands. Content stays default, because result is only
                // copied into it after a successful parse.
                return response;
            }
            catch (Exception e)
            {
                // The Data entries are projected into key and value objects so Serilog can log
                // them as structured data.
                Logger.Error(e, "Request Error {@Data}",
                    e.Data.Cast<DictionaryEntry>().Select(kvp => new {kvp.Key, kvp.Value}));

                // Only an exception carrying an "Error" entry in Data contributes error details,
                // and that entry is cast to RestResponseObject<ErrorResponse>, so it must hold
                // that type. The HttpRequestException from EnsureSuccessStatusCode goes through
                // the same check.
                if (!e.Data.Contains("Error"))
                {
                    return response;
                }

                var error = (RestResponseObject<ErrorResponse>) e.Data["Error"];
                response.ErrorResponse = error.Content;
                response.ErrorCode = error.ErrorCode;

                return response;
            }
        }

        /// <summary>
        /// Releases both clients but not the shared handler, since the clients were built with
        /// disposeHandler false. Calling any request method after this throws
        /// ObjectDisposedException from HttpClient.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
            _streamingClient.Dispose();
        }

        /// <summary>
        /// Async twin of WebExceptionHandling that only logs and returns nothing; a null response
        /// is ignored. A non-empty body whose Content-Type media type contains application/json
        /// goes to LogErrorResponse for a structured log. Anything else, such as an empty or HTML
        /// body, logs only the url, method and status.
        /// </summary>
        private async Task HandleWebExceptionAsync(HttpResponseMessage webResponse, string method, string url)
        {
            if (webResponse == null)
                return;

            var content = await webResponse.Content.ReadAsStringAsync();

            // MediaType?.Contains yields bool?, so comparing with true treats a missing
            // Content-Type header as not JSON.
            if (!string.IsNullOrEmpty(content) && webResponse.Content.Headers.ContentType?.MediaType?.Contains("application/json") == true)
            {
                LogErrorResponse(content, url, method);
            }
            else
            {
                Logger.Error("Webrequest error url: {url}, Method: {method}, Error Status Code: {statusCode}", url,
                    method, webResponse.StatusCode);
            }
        }

        /// <summary>
        /// Parses the body as RestResponseObject&lt;ErrorResponse&gt; and logs the url, method,
        /// error code and the Details, Internal and StackTop fields of the content. It catches
        /// every exception and logs the raw JSON instead, so callers can pass any body without a
        /// parse error escaping. A body that parses to null logs nothing.
        /// </summary>
        private void LogErrorResponse(string jsonResponse, string url, string method)
        {
            try
            {
                var restResponse = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(jsonResponse);
                if (restResponse != null)
                {
                    // string.Concat joins the pieces into one Serilog template whose six named
                    // holes are filled, in order, by the arguments that follow.
                    Logger.Error(string.Concat("\n\tWebrequest error url: {url}",
                        "\n\tMethod: {method}",
                        "\n\tError code: {errorCode}",
                        "\n\tError details: {errorDetails}",
                        "\n\t\tInternal: {internal}",
                        "\n\t\tStack top: {stackTop}"),
                        url, method, restResponse.ErrorCode,
                        restResponse.Content?.Details, restResponse.Content?.Internal, restResponse.Content?.StackTop);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "LogErrorResponse error Json: {@json}", jsonResponse);
            }
        }

        /// <summary>
        /// Applies AdditionalHttpHeaders with replace semantics, then adds a new correlation GUID.
        /// Every send, including a retry, therefore gets its own ID unless a per-call header set
        /// afterwards overrides it. Request-header validation applies, so a content header such as
        /// Content-Type in AdditionalHttpHeaders makes Add throw.
        /// </summary>
        private void SetAdditionalHttpHeaders(HttpRequestMessage request)
        {
            foreach (var header in AdditionalHttpHeaders)
            {
                if (request.Headers.Contains(header.Key))
                    request.Headers.Remove(header.Key);

                request.Headers.Add(header.Key, header.Value);
            }
            
            // An X-Correlation-ID taken from AdditionalHttpHeaders is removed here, so that
            // dictionary key never reaches the wire.
            if (request.Headers.Contains("X-Correlation-ID"))
                request.Headers.Remove("X-Correlation-ID");

            // Guid.NewGuid().ToString() gives the 36-character hyphenated form.
            var correlationId = Guid.NewGuid().ToString();

            request.Headers.Add("X-Correlation-ID", correlationId);
        }

        /// <summary>
        /// Sets a request header so that exactly the given value remains. An existing key is
        /// removed first, because Add would otherwise append to the values already there. Both
        /// branches end in the same Add, so the effect is remove-if-present then add.
        /// </summary>
        private static void SetHeadersKey(HttpRequestMessage request, string key, string value)
        {
            if (request.Headers.Contains(key))
            {
                request.Headers.Remove(key);
                request.Headers.Add(key, value);
            }
            else
                request.Headers.Add(key, value);
        }

        /// <summary>
        /// Same replace rule for content headers such as Content-Type, which request headers do not
        /// accept.
        /// </summary>
        private static void SetHeadersKey(HttpContent content, string key, string value)
        {
            if (content.Headers.Contains(key))
            {
                content.Headers.Remove(key);
                content.Headers.Add(key, value);
            }
            else
                content.Headers.Add(key, value);
        }

        /// <summary>
        /// Blocking version of HandleWebExceptionAsync with the same logging rule; it returns null
        /// on every path, including a null webResponse. Reading the body again works because
        /// SendAsync with the default completion option has already buffered it. After a
        /// ResponseHeadersRead send, as in GetStream, this read pulls the error body from the
        /// connection instead.
        /// </summary>
        private RestResponseObject<ErrorResponse> WebExceptionHandling(HttpResponseMessage webResponse,
            string method, string url)
        {
            if (webResponse == null)
                return null;

            var dataTask = webResponse.Content.ReadAsStringAsync();
            dataTask.Wait();
            var content = dataTask.Result;

            if (!string.IsNullOrEmpty(content) && webResponse.Content.Headers.ContentType?.MediaType?.Contains("application/json") == true)
            {
                LogErrorResponse(content, url, method);
            }
            else
            {
                Logger.Error("Webrequest error url: {url}, Method: {method}, Error Status Code: {statusCode}", url,
                    method, webResponse.StatusCode);
            }

            return null;
        }

        /// <summary>
        /// Delegate shape for creating an IRestClient from a server and a logger alone.
        /// </summary>
        public delegate IRestClient Factory(string server, ILogger logger);

        /// <summary>
        /// Delegate shape for creating an IRestClient when the caller also supplies a function that
        /// produces the HttpMessageHandler.
        /// </summary>
        public delegate IRestClient WithHandler(string server, ILogger logger,
            Func<HttpMessageHandler> handlerFactory);
    }
}
