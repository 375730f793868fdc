using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.SelridorRestCommunication
{
    public sealed class RestClient : IRestClient, IDisposable
    {
        private readonly HttpClient _client;
        private readonly HttpMessageHandler _handler;
        private readonly string _server;
        private readonly HttpClient _streamingClient;
        public Dictionary<string, string> AdditionalHttpHeaders { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Agent version constructor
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
            // Both clients share one handler and are created with disposeHandler false, so
            // disposing either client leaves the handler alive. The handler belongs to the caller.
            // Normal JSON calls time out after 5 minutes.
            _client = new HttpClient(handler, false){ Timeout = TimeSpan.FromMinutes(5) };
            // Streaming uploads and downloads get a 6-hour timeout, because large files can take
            // far longer than the 5-minute limit of the JSON client.
            _streamingClient = new HttpClient(handler, false){ Timeout = TimeSpan.FromHours(6) };
        }

        public RestClient(string server, ILogger logger, AuthenticationHandler handler)
            : this(server, logger, (HttpMessageHandler) handler)
        {
        }

        private ILogger Logger { get; }
        public AgentDetails Details
        {
            get
            {
                // Details are available only when the handler is an AuthenticationHandler. Any
                // other handler, such as one passed to the internal constructor in tests, yields
                // null.
                if (_handler is AuthenticationHandler authenticationHandler)
                {
                    return authenticationHandler.Details;
                }

                return null;
            }
        }

        public delegate IRestClient WithHandler(string server, ILogger logger, Func<HttpMessageHandler> handlerFactory);

        public delegate IRestClient Factory(string server, ILogger logger);

        /// <summary>
        ///     Sends an HTTP DELETE request with ErrorResponse
        /// </summary>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="retry">If true, handles 401 Unauthorized by reauthenticating with SelridorDrive and retrying the request</param>
        /// <returns></returns>
        public async Task<RestResponseObject<ErrorResponse>> DeleteWithErrorResponseAsync(string url,
            bool retry = true)
        {
            var result = new RestResponseObject<ErrorResponse>();
            var address = new Uri($"https://{_server}/api/{url}");
            HttpResponseMessage responseMessage;
            // The loop runs at most twice. A 401 logs the reply and, if retry is set, clears retry
            // and sends a new message, because an HttpRequestMessage cannot be sent twice. The
            // assumption is that the handler refreshes credentials between the two attempts.
            while (true)
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Delete, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. DeleteWithErrorResponse Request Sent: {address}",
                    header.OrEmptyIfNull().FirstOrDefault(), address);
                Logger.Debug("DeleteWithErrorResponseAsync Request Sent: {@method} {@address}",
                    requestMessage.Method.Method, address);

                responseMessage = await _client.SendAsync(requestMessage);
                Logger.Debug("DeleteWithErrorResponse Request Completed: {@clientResponseStatusCode}",
                    responseMessage.StatusCode);
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                Logger.Verbose("X-Correlation-ID: {xci}. DeleteWithErrorResponse Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                if (responseMessage.StatusCode != HttpStatusCode.Unauthorized)
                {
                    break;
                }

                WebExceptionHandling(responseMessage, "DELETE", address.ToString());

                if (!retry)
                {
                    // With retry false, a 401 returns an empty result instead of throwing.
                    return result;
                }

                retry = false;
            }

            // A 401 on the second attempt also reaches this point, so it is logged again and then
            // EnsureSuccessStatusCode throws.
            if ((int) responseMessage.StatusCode >= 400)
            {
                await HandleWebExceptionAsync(responseMessage, "DELETE", address.ToString());
                responseMessage.EnsureSuccessStatusCode();
            }

            return result;
        }
        public Dictionary<string, string> GetElementHeaders(Element el)
        {
            // The Element values are copied into headers. The display name is raw URL-encoded so
            // that non-ASCII names survive as header text. A missing LastWriteTime is sent as "0",
            // while a missing SentReceivedTime is sent as a null value.
            var headers = new Dictionary<string, string>
            {
                {HttpHeaderKey.JALVEBEX_TOTAL_LENGTH, el.ElementSize.ToString()},
                {HttpHeaderKey.JALVEBEX_LENGTH, el.ElementSize.ToString()},
                {HttpHeaderKey.JALVEBEX_DISPLAY_NAME, StringsUtils.RawUrlEncode(el.DisplayName)},
                {
                    HttpHeaderKey.JALVEBEX_SENT_RECEIVED_TIME,
                    el.SentReceivedTime.HasValue ? el.SentReceivedTime.Value.ToString() : null
                },
                {HttpHeaderKey.JALVEBEX_MODIFICATION_TIME, (el.LastWriteTime ?? 0).ToString()},
                {HttpHeaderKey.JALVEBEX_HASH_QUICKXORHASH, el.QuickXorHash}
            };

            return headers;
        }

        /// <summary>
        ///     Streams the result of an HTTP GET request
        /// </summary>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <returns></returns>
        public Stream GetStream(string url, Dictionary<string, string> headers)
        {
            var addressWithoutParams = $"https://{_server}/api/{url}";
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, addressWithoutParams);
            SetAdditionalHttpHeaders(requestMessage);

            if (headers != null)
            {
                foreach (var pair in headers)
                {
                    SetHeadersKey(requestMessage, pair.Key, pair.Value);
                }
            }
            requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
            Logger.Verbose("X-Correlation-ID: {xci}. GetStream Request Sent: {address}",
                header.OrEmptyIfNull().FirstOrDefault(), addressWithoutParams);
            //Send the request
            var response = _streamingClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).Result;
            response.Headers.TryGetValues("X-Correlation-ID", out header);
            Logger.Verbose("X-Correlation-ID: {xci}. GetStream Request Completed: {sc}",
                header.OrEmptyIfNull().FirstOrDefault(), (int) response.StatusCode);
            //Request was completed successfully
            if (response.IsSuccessStatusCode)
            {
                var contentStreamTask = response.Content.ReadAsStreamAsync();
                contentStreamTask.Wait();
                return contentStreamTask.Result;
            }

            WebExceptionHandling(response, HttpMethod.Get.ToString(), addressWithoutParams);

            response.EnsureSuccessStatusCode();
            return null;
        }

        public RestResponseObject<ErrorResponse> PostWithErrorResponse<RequestType>(string url, RequestType requestBody,
            Dictionary<string, string> headers,
            bool retry = true)
        {
            var result = new RestResponseObject<ErrorResponse>();
            var address = new Uri($"https://{_server}/api/{url}");
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, address);
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            SetAdditionalHttpHeaders(requestMessage);
            if (headers != null)
            {
                foreach (var pair in headers)
                {
                    SetHeadersKey(requestMessage, pair.Key, pair.Value);
                }
            }

            if (requestBody != null)
            {
                var json = JsonConvert.SerializeObject(requestBody);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Sent: {address}",
                header.OrEmptyIfNull().FirstOrDefault(), address);
            //Send the request
            var responseMessageTask = _client.SendAsync(requestMessage);
            responseMessageTask.Wait();
            var responseMessage = responseMessageTask.Result;
            responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Completed: {sc}",
                header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);
            //Request was not authorized, need to reauthorize and retry
            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
            {
                WebExceptionHandling(responseMessage, "POST", address.ToString());

                if (retry)
                {
                    // The recursion builds a new message and a new correlation id, and
                    // reserializes the body, because the original request cannot be resent.
                    return PostWithErrorResponse(url, requestBody, headers, false);
                }
            }
            else if ((int) responseMessage.StatusCode >= 400)
            {
                // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                var errorResponse = WebExceptionHandling(responseMessage, "POST", address.ToString());
                if (errorResponse != null)
                {
                    return errorResponse;
                }

                //response was not successful and currently there is no error response data to return.
                responseMessage.EnsureSuccessStatusCode();
            }

            return result;
        }

        /// <summary>
        ///     Sends an HTTP POST request with ErrorResponse
        /// </summary>
        /// <typeparam name="RequestType">
        ///     This is the type to serialize objects to JSON. The 'ResponseType' type is used for the
        ///     response and cannot change.
        /// </typeparam>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="requestBody">The request body to serialize in JSON</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <param name="retry">If true, handles 401 Unauthorized by reauthenticating with SelridorDrive and retrying the request</param>
        /// <returns>The response</returns>
        public async Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync<RequestType>(string url,
            RequestType requestBody,
            Dictionary<string, string> headers,
            bool retry = true)
        {
            RestResponseObject<ErrorResponse> result = new RestResponseObject<ErrorResponse>();
            var address = new Uri($"https://{_server}/api/{url}");
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, address);
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            SetAdditionalHttpHeaders(requestMessage);
            if (headers != null)
            {
                foreach (var pair in headers)
                {
                    SetHeadersKey(requestMessage, pair.Key, pair.Value);
                }
            }

            if (requestBody != null)
            {
                var json = JsonConvert.SerializeObject(requestBody);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Sent: {address}",
                header.OrEmptyIfNull().FirstOrDefault(), address);
            //Send the request
            var responseMessage = await _client.SendAsync(requestMessage);
            responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
            Logger.Verbose("X-Correlation-ID: {xci}. PostWithErrorResponse Request Completed: {sc}",
                header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);
            //Request was not authorized, need to reauthorize and retry
            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
            {
                WebExceptionHandling(responseMessage, "POST", address.ToString());

                if (retry)
                {
                    // Same single-retry recursion as the synchronous overload. Content from the
                    // first attempt is not reused.
                    return await PostWithErrorResponseAsync(url, requestBody, headers, false);
                }
            }
            else if ((int) responseMessage.StatusCode >= 400)
            {
                // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                var errorResponse = WebExceptionHandling(responseMessage, "POST", address.ToString());
                if (errorResponse != null)
                {
                    return errorResponse;
                }

                //response was not successful and currently there is no error response data to return.
                responseMessage.EnsureSuccessStatusCode();
            }

            return result;
        }

        /// <summary>
        /// This overload defaults retry to false, unlike the generic one, so a bare POST that gets
        /// a 401 is not retried.
        /// </summary>
        public Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync(string url, bool retry = false)
        {
            return PostWithErrorResponseAsync<object>(url, null, null, retry);
        }
        /// <summary>
        ///     Sends an HTTP PUT request with ErrorResponse and a stream
        /// </summary>
        /// <typeparam name="ResponseType">The type to deserialize the response to</typeparam>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <param name="fileSize">The file size of the fileStream</param>
        /// <param name="fileStream">The file to send to Selridor</param>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="cancellationToken">The cancellation token to cancel upload of large files</param>
        /// <returns>The HTTP response object or null</returns>
        public RestResponseObject<ResponseType> PutStream<ResponseType>(Dictionary<string, string> headers,
            long fileSize, Stream fileStream,
            string url, CancellationToken cancellationToken)
        {
            RestResponseObject<ResponseType> restResponse = null;
            string json = null;
            try
            {
                var address = $"https://{_server}/api/{url}";
                var requestMessage = new HttpRequestMessage(HttpMethod.Put, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                HttpContent streamContent = null;
                if (fileStream != null)
                {
                    // A seekable stream is sent as-is, and StreamContent can compute its length. A
                    // non-seekable stream is wrapped with a 4 MiB buffer size (4 * 1024 * 1024 =
                    // 4,194,304 bytes) and the declared fileSize.
                    if (fileStream.CanSeek)
                    {
                        streamContent = new StreamContent(fileStream);
                    }
                    else
                    {
                        streamContent = new UnbufferingStreamContent(fileStream, 1024 * 1024 * 4, fileSize);
                    }

                    SetHeadersKey(streamContent, "Content-Type", "multipart/form-data");
                    //Fix for ArgumentOutOfRange internal http client bug
                    SetHeadersKey(requestMessage, "Expect", "");
                    requestMessage.Content = streamContent;
                }

                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Sent: {address}",
                    header.OrEmptyIfNull().FirstOrDefault(), address);
                //Send the request
                var responseMessageTask = _streamingClient.SendAsync(requestMessage,
                    HttpCompletionOption.ResponseContentRead, cancellationToken);
                responseMessageTask.Wait();
                var responseMessage = responseMessageTask.Result;
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                //Get the response as a string and if an exception -- return null
                var responseContentTask = responseMessage.Content.ReadAsStringAsync();
                responseContentTask.Wait();
                json = responseContentTask.Result;
                //Request was completed successfully
                if (responseMessage.IsSuccessStatusCode)
                {
                    //Get the response as object and deserialize
                    restResponse = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(json);

                    // A 2xx reply can still carry a nonzero ErrorCode. It is logged and handed
                    // back unchanged.
                    if (restResponse != null && restResponse.ErrorCode != 0)
                    {
                        LogErrorResponse(json, address, "PUT");
                    }
                }
                else if ((int) responseMessage.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    var error = WebExceptionHandling(responseMessage, HttpMethod.Put.ToString(), address);
                    // With WebExceptionHandling returning null, this branch is not entered, and
                    // EnsureSuccessStatusCode throws an HttpRequestException that the catch below
                    // turns into a logged null return.
                    if (error != null)
                    {
                        restResponse = new RestResponseObject<ResponseType>();
                        restResponse.ErrorCode = error.ErrorCode;
                        // no content error is still returned here
                        return restResponse;
                    }
                    responseMessage.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException or HttpRequestException)
            {
                Logger.ErrorWithSource(e,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(PutStream), HttpMethod.Put, url, json);
            }

            return restResponse;
        }

        public async Task<RestResponseObject<ResponseType>> PutStreamAsync<ResponseType>(
            Dictionary<string, string> headers, string fileName,
            long fileSize, Stream fileStream, string url, CancellationToken cancellationToken)
        {
            RestResponseObject<ResponseType> restResponse = null;
            string json = null;
            try
            {
                var address = $"https://{_server}/api/{url}";
                var requestMessage = new HttpRequestMessage(HttpMethod.Put, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                HttpContent streamContent = null;
                if (fileStream != null)
                {
                    if (fileStream.CanSeek)
                    {
                        streamContent = new StreamContent(fileStream);
                    }
                    else
                    {
                        streamContent = new UnbufferingStreamContent(fileStream, 1024 * 1024 * 4, fileSize);
                    }

                    SetHeadersKey(streamContent, "Content-Type", "multipart/form-data");
                    //Fix for ArgumentOutOfRange internal http client bug
                    SetHeadersKey(requestMessage, "Expect", "");
                    // Unlike PutStream, the stream is wrapped as a multipart part named "file"
                    // with fileName, so the outer content type becomes multipart/form-data with a
                    // boundary.
                    requestMessage.Content = new MultipartFormDataContent
                    {
                        {streamContent, "file", fileName}
                    };
                }

                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Sent: {address}",
                    header.OrEmptyIfNull().FirstOrDefault(), address);
                //Send the request
                var responseMessage = await _streamingClient.SendAsync(requestMessage,
                    HttpCompletionOption.ResponseContentRead, cancellationToken);
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                Logger.Verbose("X-Correlation-ID: {xci}. PutStream Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                //Get the response as a string and if an exception -- return null
                json = await responseMessage.Content.ReadAsStringAsync();
                //Request was completed successfully
                if (responseMessage.IsSuccessStatusCode)
                {
                    //Get the response as object and deserialize
                    restResponse = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(json);

                    if (restResponse != null && restResponse.ErrorCode != 0)
                    {
                        LogErrorResponse(json, address, HttpMethod.Put.ToString());
                    }
                }
                else if ((int) responseMessage.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    var error = WebExceptionHandling(responseMessage, HttpMethod.Put.ToString(), address);
                    if (error != null)
                    {
                        restResponse = new RestResponseObject<ResponseType>();
                        restResponse.ErrorCode = error.ErrorCode;
                        // no content error is still returned here
                        return restResponse;
                    }

                    responseMessage.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException or HttpRequestException)
            {
                Logger.ErrorWithSource(e,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(PutStreamAsync), HttpMethod.Put, url, json);
            }

            return restResponse;
        }

        /// <summary>
        ///     Sends an HTTP PUT request with ErrorResponse
        /// </summary>
        /// <typeparam name="RequestType">
        ///     This is the type to serialize objects to JSON. The 'RestResponseObject' type is used for
        ///     the response and cannot change.
        /// </typeparam>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="requestBody">The request body to serialize in JSON</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <param name="retry">If true, handles 401 Unauthorized by reauthenticating with SelridorDrive and retrying the request</param>
        /// <returns>The response</returns>
        public RestResponseObject<ErrorResponse> PutWithErrorResponse<RequestType>(string url, RequestType requestBody,
            Dictionary<string, string> headers, bool retry = true)
        {
            RestResponseObject<ErrorResponse> result = null;
            var address = new Uri($"https://{_server}/api/{url}");
            string json = null;
            try
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Put, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                if (requestBody != null)
                {
                    json = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. PutWithErrorResponse Request Sent: {address}",
                    header.OrEmptyIfNull().FirstOrDefault(), address);
                //Send the request
                var responseMessageTask = _client.SendAsync(requestMessage);
                responseMessageTask.Wait();
                var responseMessage = responseMessageTask.Result;
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                Logger.Verbose("X-Correlation-ID: {xci}. PutWithErrorResponse Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                //Get the response as a string and if an exception -- return null
                var responseContentTask = responseMessage.Content.ReadAsStringAsync();
                responseContentTask.Wait();
                json = responseContentTask.Result;
                //Request was completed successfully
                if (responseMessage.IsSuccessStatusCode)
                {                   
                    //Deserialize response
                    result = responseMessage.StatusCode != HttpStatusCode.NoContent
                        ? JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(json)
                        : new RestResponseObject<ErrorResponse>();
                }

                // This is checked after the success branch. Here result stays null on a 401, and
                // the retry starts a fresh request.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    WebExceptionHandling(responseMessage, "PUT", address.ToString());

                    if (retry)
                    {
                        return PutWithErrorResponse(url, requestBody, headers, false);
                    }
                }
                else if ((int) responseMessage.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    var responseData = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(json);
                    if (responseData != null && responseData.Content != null && responseData.ErrorCode != 0)
                    {
                        LogErrorResponse(json, url, "PUT");

                        return responseData;
                    }

                    responseData = WebExceptionHandling(responseMessage, "PUT", address.ToString());
                    if (responseData != null)
                    {
                        return responseData;
                    }

                    //response was not successful and currently there is no error response data to return.
                    responseMessage.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", source: nameof(RestClient),
                    functionSource: nameof(PutWithErrorResponse));
                Logger.Error("Http method: {@hm}", HttpMethod.Put);
                Logger.Error("Endpoint: {@hm}", url);
                Logger.Error("Http response message: {@json}", json);
            }

            return result;
        }
        /// <summary>
        ///     Sends an HTTP PUT request with ErrorResponse
        /// </summary>
        /// <typeparam name="TRequest">
        ///     This is the type to serialize objects to JSON. The 'RestResponseObject' type is used for
        ///     the response and cannot change.
        /// </typeparam>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="requestBody">The request body to serialize in JSON</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <param name="retry">If true, handles 401 Unauthorized by reauthenticating with SelridorDrive and retrying the request</param>
        /// <returns>The response</returns>
        public async Task<RestResponseObject<ErrorResponse>> PutWithErrorResponseAsync<TRequest>(string url,
            TRequest requestBody, Dictionary<string, string> headers, bool retry = true,
            CancellationToken? cancellationToken = default)
        {
            var address = new Uri("https://" + _server + "/api/" + url);
            string content = null;
            try
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Put, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                    {
                        SetHeadersKey(requestMessage, key, value);
                    }
                }

                if (requestBody != null)
                {
                    var json = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                //Send the request
                var response =
                    await _client.SendAsync(requestMessage, cancellationToken ?? CancellationToken.None);
                //Get the response as a string and if an exception -- return null
                content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return response.StatusCode != HttpStatusCode.NoContent
                        ? JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content)
                        : new RestResponseObject<ErrorResponse>();
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The 401 is logged. The retry carries the same token, and a second 401 falls
                    // through to return null.
                    await HandleWebExceptionAsync(response, "PUT", address.ToString());

                    if (retry)
                    {
                        return await PutWithErrorResponseAsync(url, requestBody, headers, false, cancellationToken);
                    }
                }
                else if ((int) response.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    var responseErrorData = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);
                    // A structured error with a nonzero code is returned instead of throwing.
                    // Other error replies end in EnsureSuccessStatusCode, which throws out of this
                    // method.
                    if (responseErrorData?.Content != null && responseErrorData.ErrorCode != 0)
                    {
                        LogErrorResponse(content, url, "PUT");
                        return responseErrorData;
                    }

                    await HandleWebExceptionAsync(response, "PUT", address.ToString());

                    //response was not successful and currently there is no error response data to return.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(e,
                   "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}", source: nameof(RestClient),
                   functionSource: nameof(PutWithErrorResponseAsync), HttpMethod.Put, url, content);
            }

            // Reached after a swallowed JSON error or a 401 with retry false.
            return null;
        }

        /// <summary>
        ///     Sends an HTTP REST request
        /// </summary>
        /// <typeparam name="ResponseType">The type to deserialize the response to</typeparam>
        /// <typeparam name="RequestType">The type of the request payload (will be serialized to JSON)</typeparam>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="method">The HTTP rest request method (get, post, put etc)</param>
        /// <param name="requestBody">The request payload</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <returns></returns>
        public RestResponseObject<ResponseType> SendSelridorRequest<ResponseType, RequestType>(string url,
            HttpMethod method, RequestType requestBody, Dictionary<string, string> headers)
        {
            // Starts non-null, so an error reply returns an object with only ErrorCode set, and a
            // swallowed network or HTTP failure returns one with ErrorCode UnexpectedErrorHasOccurred.
            RestResponseObject<ResponseType> restResponse = new RestResponseObject<ResponseType>();
            var address = new Uri($"https://{_server}/api/{url}");
            string strResponse = null;
            try
            {
                var requestMessage = new HttpRequestMessage(method, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);

                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                if (requestBody != null)
                {
                    var json = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. SendSelridorRequest Request Sent: {@method} {address}",
                    header.OrEmptyIfNull().FirstOrDefault(),
                    method.Method,
                    address);
                //Send the request
                var responseMessageTask = _client.SendAsync(requestMessage);
                responseMessageTask.Wait();
                var responseMessage = responseMessageTask.Result;
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                Logger.Verbose("X-Correlation-ID: {xci}. SendSelridorRequest Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                //Get the response as a string and if an exception -- return null
                var responseContentTask = responseMessage.Content.ReadAsStringAsync();
                responseContentTask.Wait();
                // Status codes from 300 to 399 match neither branch and return the empty object.
                Logger.Debug("Response Received: HTTP CODE:{statusCode}", (int) responseMessage.StatusCode);
                if (responseMessage.IsSuccessStatusCode)
                {
                    strResponse = responseContentTask.Result;
                    restResponse = JsonConvert.DeserializeObject<RestResponseObject<ResponseType>>(strResponse);
                }
                else if ((int) responseMessage.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    var responseData = WebExceptionHandling(responseMessage, method.Method, address.ToString());
                    if (responseData != null)
                    {
                        restResponse.ErrorCode = responseData.ErrorCode;
                        return restResponse;
                    }

                    responseMessage.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(e,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(SendSelridorRequest), method.Method, url, strResponse);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Request Error");
                restResponse.ErrorCode = (int) SelridorErrorCodes.UnexpectedErrorHasOccurred;
            }

            return restResponse;
        }
        /// <summary>
        ///     Sends an HTTP REST request
        /// </summary>
        /// <typeparam name="ResponseType">The type to deserialize the response to</typeparam>
        /// <typeparam name="RequestType">The type of the request payload (will be serialized to JSON)</typeparam>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="method">The HTTP rest request method (get, post, put etc)</param>
        /// <param name="requestBody">The request payload</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <param name="retry">If true, handles 401 Unauthorized by reauthenticating with SelridorDrive and retrying the request</param>
        /// <returns></returns>
        public ResponseType SendRequest<ResponseType, RequestType>(string url, HttpMethod method,
            RequestType requestBody,
            Dictionary<string, string> headers, bool retry = true)
        {
            var address = new Uri($"https://{_server}/api/{url}");
            // default(ResponseType), meaning null or zero, is returned for any failure, since the
            // catch blocks below swallow everything. A caller cannot tell a failure from a genuine
            // default value.
            var responseContent = default(ResponseType);
            string strResponse = null;
            try
            {
                var requestMessage = new HttpRequestMessage(method, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                if (requestBody != null)
                {
                    var json = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequest Request Sent: {@method} {address}",
                    header.OrEmptyIfNull().FirstOrDefault(),
                    method.Method, address);
                //Send the request
                var responseMessageTask = _client.SendAsync(requestMessage);
                responseMessageTask.Wait();
                var responseMessage = responseMessageTask.Result;
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequest Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                //Get the response as a string and if an exception -- return null
                var responseContentTask = responseMessage.Content.ReadAsStringAsync();
                responseContentTask.Wait();
                if (responseMessage.IsSuccessStatusCode)
                {
                    strResponse = responseContentTask.Result;
                    responseContent = JsonConvert.DeserializeObject<ResponseType>(strResponse);
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    WebExceptionHandling(responseMessage, method.Method, address.ToString());

                    if (retry)
                    {
                        // One retry on a 401, with retry false, so the recursion depth is at most
                        // 1.
                        return SendRequest<ResponseType, RequestType>(url, method, requestBody, headers, false);
                    }
                }
                else if ((int) responseMessage.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    WebExceptionHandling(responseMessage, method.Method, address.ToString());
                    //response was not successful and currently there is no error response data to return.
                    responseMessage.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(e,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(SendRequest), method.Method, url, strResponse);
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Request Error: {message}", e.Message);
            }

            return responseContent;
        }

        public async Task<TResponse> SendRequestAsync<TRequest, TResponse>(string url, HttpMethod method,
            TRequest requestBody,
            Dictionary<string, string> headers, bool retry = true, CancellationToken? cancellationToken = default)
        {
            var address = new Uri("https://" + _server + "/api/" + url);
            TResponse responseContent = default;
            string json = null;
            try
            {
                var requestMessage = new HttpRequestMessage(method, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var (key, value) in headers)
                    {
                        SetHeadersKey(requestMessage, key, value);
                    }
                }

                if (requestBody != null)
                {
                    var resultJson = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(resultJson, Encoding.UTF8, "application/json");
                }

                Logger.Debug("SendRequestAsync Request Sent: {@method} {@address}", method.Method, address);
                //Send the request
                var response = await _client.SendAsync(requestMessage);

                //Get the response content as a json string
                var content = await response.Content.ReadAsStringAsync();
                //Request was completed successfully
                if (response.IsSuccessStatusCode)
                {
                    json = content;
                    responseContent = JsonConvert.DeserializeObject<TResponse>(json);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await HandleWebExceptionAsync(response, method.Method, address.ToString());

                    if (retry)
                    {
                        return await SendRequestAsync<TRequest, TResponse>(url, method, requestBody, headers,
                            false, cancellationToken);
                    }
                }
                else if ((int) response.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses
                    await HandleWebExceptionAsync(response, method.Method, address.ToString());
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e) when (
                e is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(e,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(SendRequestAsync), method.Method, url, json);
            }
            catch (Exception e)
            {
                // All exceptions, including cancellation, are logged at Debug level and swallowed,
                // and the result is default(TResponse).
                Logger.Debug(e, "Request Error: {message}", e.Message);
            }

            return responseContent;
        }

        public RestResponseObject<ResponseType> SendRequestWithRestResponse<ResponseType, RequestType>(string url,
            HttpMethod method,
            RequestType requestBody, Dictionary<string, string> headers, bool retry = true,
            CancellationToken? cancellationToken = default)
        {
            RestResponseObject<ResponseType> restResponseObject = new RestResponseObject<ResponseType>();
            var address = new Uri($"https://{_server}/api/{url}");

            var responseContent = default(ResponseType);
            // Starts empty rather than null so that the catch logs "" when the failure happens
            // before any body is read.
            string strResponseContent = string.Empty;
            //Send the request
            try
            {
                var requestMessage = new HttpRequestMessage(method, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);
                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                if (requestBody != null)
                {
                    var json = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                requestMessage.Headers.TryGetValues("X-Correlation-ID", out var header);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequestWithRestResponse Request Sent: {@method} {address}",
                    header.OrEmptyIfNull().FirstOrDefault(),
                    method.Method, address);
                //Send the request
                var responseTask = _client.SendAsync(requestMessage,
                    cancellationToken ?? CancellationToken.None);
                responseTask.Wait();
                var responseMessage = responseTask.Result;
                var responseContentTask = responseMessage.Content.ReadAsStringAsync();
                responseContentTask.Wait();
                responseMessage.Headers.TryGetValues("X-Correlation-ID", out header);
                //Ensure the response is a success else if a 400 (meaning there was a problem with the request)
                //  handle it and log the error
                Logger.Information("SendRequestWithRestResponse Request Completed: {@responseMessageStatusCode}",
                    responseMessage.StatusCode);
                Logger.Verbose("X-Correlation-ID: {xci}. SendRequestWithRestResponse Request Completed: {sc}",
                    header.OrEmptyIfNull().FirstOrDefault(), (int) responseMessage.StatusCode);

                //Get the response content as a json string

                strResponseContent = responseContentTask.Result;
                if (responseMessage.IsSuccessStatusCode)
                {
                    responseContent = JsonConvert.DeserializeObject<ResponseType>(strResponseContent);
                }
                else if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    WebExceptionHandling(responseMessage, method.Method, address.ToString());
                    if (retry)
                    {
                        return SendRequestWithRestResponse<ResponseType, RequestType>(url, method, requestBody,
                            headers, false, cancellationToken);
                    }
                }
                else if ((int) responseMessage.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses

                    var responseFileData =
                        JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(strResponseContent);
                    // A structured error reply is copied into ErrorCode and ErrorResponse and
                    // returned instead of throwing, so callers must check ErrorCode.
                    if (responseFileData != null && responseFileData.Content != null && responseFileData.ErrorCode != 0)
                    {
                        restResponseObject.ErrorCode = responseFileData.ErrorCode;
                        restResponseObject.ErrorResponse = responseFileData.Content;
                        LogErrorResponse(strResponseContent, url, method.Method);
                        return restResponseObject;
                    }

                    responseFileData = WebExceptionHandling(responseMessage, method.Method, address.ToString());
                    if (responseFileData != null)
                    {
                        restResponseObject.ErrorCode = responseFileData.ErrorCode;
                        restResponseObject.ErrorResponse = responseFileData.Content;
                        return restResponseObject;
                    }

                    //response was not successful and currently there is no error response data to return.
                    responseMessage.EnsureSuccessStatusCode();
                }

                // Also reached for a 401 with retry false and for statuses from 300 to 399, with
                // Content left at default.
                restResponseObject.Content = responseContent;
                return restResponseObject;
            }
            catch (Exception jsonex) when (
                jsonex is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(jsonex,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(SendRequestWithRestResponse), method.Method, url, strResponseContent);
                // Unlike the other senders, this method rethrows. The JSON cause is not attached
                // as the inner exception.
                throw new Exception("Serialization or deserialization JSON failed");
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "Request Error", source: nameof(RestClient),
                    functionSource: nameof(SendRequestWithRestResponse));
                throw new Exception("Server HTTP call failed:", e);
            }
        }
        /// <summary>
        ///     Sends an HTTP REST request with ErrorResponse encapsulated in a RestResponseObject
        /// </summary>
        /// <typeparam name="TRequest">
        ///     This is the type to serialize objects to JSON. The 'ResponseType' type is used for the
        ///     response and cannot change.
        /// </typeparam>
        /// <param name="url">The URL to send the request to</param>
        /// <param name="method">The HTTP rest request method (get, post, put etc)</param>
        /// <param name="requestBody">The request payload</param>
        /// <param name="headers">Optional HTTP headers to include in the request</param>
        /// <param name="retry">If true, handles 401 Unauthorized by reauthenticating with SelridorDrive and retrying the request</param>
        /// <returns></returns>
        public async Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(
            string url, HttpMethod method,
            TRequest requestBody, Dictionary<string, string> headers, bool retry = true,
            CancellationToken? cancellationToken = default)
        {
            RestResponseObject<TResponse> restResponseObject = new RestResponseObject<TResponse>();
            var address = new Uri($"https://{_server}/api/{url}");

            var responseContent = default(TResponse);
            string strResponseContent = string.Empty;
            //Send the request
            try
            {
                var requestMessage = new HttpRequestMessage(method, address);
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                SetAdditionalHttpHeaders(requestMessage);

                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        SetHeadersKey(requestMessage, pair.Key, pair.Value);
                    }
                }

                if (requestBody != null)
                {
                    var json = JsonConvert.SerializeObject(requestBody);
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                //Send the request
                var response =
                    await _client.SendAsync(requestMessage, cancellationToken ?? CancellationToken.None);

                //Ensure the response is a success else if a 400 (meaning there was a problem with the request)
                //  handle it and log the error
                Logger.Information("{MethodName} Request Completed: {@responseMessageStatusCode}",
                    nameof(SendRequestWithRestResponseAsync), response.StatusCode);
                //Get the response content as a json string
                strResponseContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    responseContent = JsonConvert.DeserializeObject<TResponse>(strResponseContent);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await HandleWebExceptionAsync(response, method.Method, address.ToString());

                    if (retry)
                    {
                        // The retry passes the same token. A second 401 returns an object with
                        // Content at default and no ErrorCode.
                        return await SendRequestWithRestResponseAsync<TRequest, TResponse>(url, method, requestBody,
                            headers, false, cancellationToken);
                    }
                }
                else if ((int) response.StatusCode >= 400)
                {
                    // webrequest errors need to be logged here as the middlewares do not handle these 400 level responses

                    var responseData = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(strResponseContent);
                    if (responseData?.Content != null && responseData.ErrorCode != 0)
                    {
                        restResponseObject.ErrorCode = responseData.ErrorCode;
                        restResponseObject.ErrorResponse = responseData.Content;
                        LogErrorResponse(strResponseContent, url, method.Method);
                        return restResponseObject;
                    }

                    await HandleWebExceptionAsync(response, method.Method, address.ToString());

                    //response was not successful and currently there is no error response data to return.
                    response.EnsureSuccessStatusCode();
                }

                restResponseObject.Content = responseContent;
                return restResponseObject;
            }
            catch (Exception jsonex) when (
                jsonex is JsonSerializationException or JsonReaderException)
            {
                Logger.ErrorWithSource(jsonex,
                    "has thrown an exception\nHttp method: {@hm}\nEndpoint: {@hm}\nHttp response message: {@json}",
                    source: nameof(RestClient),
                    functionSource: nameof(SendRequestWithRestResponseAsync), method.Method, url,
                    strResponseContent);
                // Rethrows without an inner exception. The serialized details exist only in the
                // log written above.
                throw new Exception("Serialization or deserialization JSON failed");
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "Request Error", source: nameof(RestClient),
                    functionSource: nameof(SendRequestWithRestResponseAsync));
                throw new Exception("Server HTTP call failed:", e);
            }
        }

        /// <summary>
        /// Disposes only the two clients. The handler was created with disposeHandler false and
        /// stays alive, owned by the caller.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
            _streamingClient.Dispose();
        }

        /// <summary>
        ///     Handles a level 400 error ASYNC by logging the error response
        /// </summary>
        /// <param name="webResponse"></param>
        /// <param name="method"></param>
        /// <param name="url"></param>
        private async Task HandleWebExceptionAsync(
            HttpResponseMessage webResponse, string method, string url)
        {
            // A null response is ignored so that callers can pass a reply they have not checked.
            if (webResponse == null)
            {
                return;
            }

            var json = await webResponse.Content.ReadAsStringAsync();
            // ContentType is dereferenced without a null check, so a non-empty reply without a
            // Content-Type header throws here.
            if (!string.IsNullOrEmpty(json) &&
                webResponse.Content.Headers.ContentType.MediaType.Contains("application/json"))
            {
                LogErrorResponse(json, url, method);
            }
            else
            {
                Logger.Error("Webrequest error url: {url}, Method: {method}, Error Status Code: {statusCode}", url,
                    method, webResponse.StatusCode);
            }
        }

        /// <summary>
        ///     Logs an error response to the log file
        /// </summary>
        private void LogErrorResponse(string jsonResponse, string url, string method)
        {
            // Every parse failure is caught and logged with the raw text, so logging an error
            // reply never throws back into the request path.
            try
            {
                var responseData =
                    JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(jsonResponse);
                // A body that deserializes to null, such as the JSON literal null, is not logged
                // at all.
                if (responseData != null)
                    Logger.Error("\n\tWebrequest error url: {url}\n\tMethod: {method}\n\tError code: {errorCode}\n\tError details: {errorDetails}\n\t\tInternal: {internal}\n\t\tStack top: {stackTop}",
                        url, method, responseData.ErrorCode,
                        responseData.Content?.Details,
                        responseData.Content?.Internal, responseData.Content?.StackTop);
            }
            catch (Exception jsonEx)
            {
                Logger.Error(jsonEx, "LogErrorResponse error Json: {@json}", jsonResponse);
            }
        }

        /// <summary>
        ///     Sets the additional HTTP headers for all requests to Selridor
        /// </summary>
        private void SetAdditionalHttpHeaders(HttpRequestMessage request)
        {
            // Caller-supplied headers replace any existing value of the same name instead of
            // adding to it. This keeps a single value per header even when a message is reused.
            foreach (var httpHeader in AdditionalHttpHeaders)
            {
                if (request.Headers.Contains(httpHeader.Key))
                {
                    request.Headers.Remove(httpHeader.Key);
                }

                request.Headers.Add(httpHeader.Key, httpHeader.Value);
            }

            // A fresh correlation id is generated for every request message, replacing any value
            // from AdditionalHttpHeaders. A retried call builds a new message, so each attempt
            // carries its own id, and the Sent and Completed log lines of one attempt share it.
            if (request.Headers.Contains("X-Correlation-ID"))
            {
                request.Headers.Remove("X-Correlation-ID");
            }
            var correlationId = Guid.NewGuid().ToString();
            request.Headers.Add("X-Correlation-ID", correlationId);
        }
        /// <summary>
        ///     Sets a key/value in the HTTP headers - updates the value if the key already exists.
        /// </summary>
        private static void SetHeadersKey(HttpRequestMessage request, string key, string value)
        {
            // Remove followed by Add replaces all existing values of the key with a single value.
            // Add still validates the header name, so content headers such as Content-Type cannot
            // be set on the request through this overload.
            if (request.Headers.Contains(key))
            {
                request.Headers.Remove(key);
                request.Headers.Add(key, value);
            }
            else
            {
                request.Headers.Add(key, value);
            }
        }

        /// <summary>
        ///     Sets a key/value in the HTTP headers - updates the value if the key already exists.
        /// </summary>
        private static void SetHeadersKey(HttpContent content, string key, string value)
        {
            // Content headers need this overload because Content-Type belongs to
            // HttpContent.Headers, not to the request headers.
            if (content.Headers.Contains(key))
            {
                content.Headers.Remove(key);
                content.Headers.Add(key, value);
            }
            else
            {
                content.Headers.Add(key, value);
            }
        }

        /// <summary>
        ///     Handles a level 400 error by logging the error response
        /// </summary>
        /// <param name="webResponse"></param>
        /// <param name="method"></param>
        /// <param name="url"></param>
        /// <returns>
        ///     currently always null
        /// </returns>
        private RestResponseObject<ErrorResponse> WebExceptionHandling(HttpResponseMessage webResponse,
            string method, string url)
        {
            if (webResponse == null)
            {
                return null;
            }

            // This blocks on the content read. It relies on the body already being buffered, or
            // the caller's thread not being needed to finish the read.
            var responseContentTask = webResponse.Content.ReadAsStringAsync();
            responseContentTask.Wait();
            var json = responseContentTask.Result;
            // ContentType is read without a null check, so an error reply that has a body but no
            // Content-Type header throws NullReferenceException here instead of being logged.
            if (!string.IsNullOrEmpty(json) &&
                webResponse.Content.Headers.ContentType.MediaType.Contains("application/json"))
            {
                LogErrorResponse(json, url, method);
            }
            else
            {
                Logger.Error("Webrequest error url: {url}, Method: {method}, Error Status Code: {statusCode}", url,
                    method, webResponse.StatusCode);
            }
            // Always returns null, so callers that branch on a non-null result never take that
            // branch and fall through to EnsureSuccessStatusCode, which throws
            // HttpRequestException for any status of 400 or above.
            return null;
        }
    }
}
