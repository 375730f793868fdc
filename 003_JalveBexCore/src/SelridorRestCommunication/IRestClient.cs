using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
#nullable enable
namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// Lets a caller supply the random source, with its bounds as the two arguments, instead of
    /// relying on a fixed generator.
    /// </summary>
    public delegate int RandomInt(int lowerBound, int upperBound);
    /// <summary>
    /// Lets a caller supply the clock, so time-dependent behaviour can be driven from outside.
    /// </summary>
    public delegate DateTimeOffset UtcNow();

    /// <summary>
    /// Every member of this client is declared with the nullable annotations in force, so only
    /// parameters marked with ? may be passed null.
    /// </summary>
    public interface IRestClient : IDisposable
    {
        /// <summary>
        /// Agent details exposed by the client; it is get-only, so callers cannot replace it
        /// through this interface.
        /// </summary>
        DTO.AgentDetails Details { get; }
        /// <summary>
        /// Settable so that extra headers can be attached to requests; replacing the dictionary
        /// swaps the whole set rather than merging with it.
        /// </summary>
        Dictionary<string, string> AdditionalHttpHeaders { get; set; }

        /// <summary>
        /// This method has been created in order for post method to return if sending request was succesful and if not then return error code and message encapsulated in RestResponseObject so then it can be display for user  .
        ///  </summary>
        /// <typeparam name="RequestType">Request Type </typeparam>
        /// <param name="url">Request url suffix</param>
        /// <param name="requestBody">OBject that would be serialized in request</param>
        /// <param name="headers">Request headers. If none  then basic headers are used.</param>
        /// <param name="retry">Determine if request would be retried if it fails</param>
        /// <returns>Response if success otherwise error content and code</returns>
        RestResponseObject<DTO.Response.ErrorResponse> PostWithErrorResponse<RequestType>(
            string url,
            RequestType requestBody,
            Dictionary<string, string>? headers = null,
            bool retry = true);

        /// <summary>
        /// Async form of PostWithErrorResponse; retry still defaults to true here.
        /// </summary>
        Task<RestResponseObject<DTO.Response.ErrorResponse>> PostWithErrorResponseAsync<RequestType>(
            string url,
            RequestType requestBody,
            Dictionary<string, string>? headers = null,
            bool retry = true);
        /// <summary>
        /// Overload with no body; unlike the other posts, retry defaults to false, so a caller must
        /// opt in to retrying.
        /// </summary>
        Task<RestResponseObject<DTO.Response.ErrorResponse>> PostWithErrorResponseAsync(string url, bool retry = false);
        /// <summary>
        /// Synchronous PUT counterpart of PostWithErrorResponse; retry defaults to true.
        /// </summary>
        RestResponseObject<DTO.Response.ErrorResponse> PutWithErrorResponse<RequestType>(string url,
            RequestType requestBody,
            Dictionary<string, string>? headers = null,
            bool retry = true);

        /// <summary>
        /// This method has been created in order for put method to return if sending request was succesful and if not then return error code and message encapsulated in RestResponseObject so then it can be display for user  .
        ///  </summary>
        /// <typeparam name="TRequest">Request Type </typeparam>
        /// <param name="url">Request url suffix</param>
        /// <param name="requestBody">OBject that would be serialized in request</param>
        /// <param name="headers">Request headers. If none  then basic headers are used.</param>
        /// <param name="retry">Determine if request would be retried if it fails</param>
        /// <returns>Response if success otherwise error content and code</returns>
        Task<RestResponseObject<DTO.Response.ErrorResponse>> PutWithErrorResponseAsync<TRequest>(string url,
            TRequest requestBody,
            Dictionary<string, string>? headers = null,
            bool retry = true,
            CancellationToken? cancellationToken = default);

        /// <summary>
        /// This method has been created in order for post method to return if sending request was succesful and if not then return error code and message encapsulated in RestResponseObject so then it can be display for user  .
        ///  </summary>
        /// <typeparam name="RequestType">Request Type </typeparam>
        /// <param name="url">Request url suffix</param>
        /// <param name="requestBody">OBject that would be serialized in request</param>
        /// <param name="headers">Request headers. If none  then basic headers are used.</param>
        /// <returns>Response if success otherwise error content and code</returns>
        RestResponseObject<ResponseType> SendSelridorRequest<ResponseType, RequestType>(string url, HttpMethod method, RequestType requestBody, Dictionary<string, string>? headers = null);

        /// <summary>
        /// Returns the deserialized response only, with no error code, so failures cannot be read
        /// from the return value as they can with the RestResponseObject variants.
        /// </summary>
        ResponseType SendRequest<ResponseType, RequestType>(string url, HttpMethod method, RequestType requestBody, Dictionary<string, string>? headers = null, bool retry = true);

        /// <summary>
        /// Sends <see cref="HttpRequestMessage"/> with given content to specified URL.
        /// </summary>
        /// <typeparam name="TRequest">request type</typeparam>
        /// <typeparam name="TResponse">response type</typeparam>
        /// <param name="url">target URL</param>
        /// <param name="method">HTTP method</param>
        /// <param name="requestBody">request body</param>
        /// <param name="headers">request headers</param>
        /// <param name="retry">determines if retry policy should be used</param>
        /// <returns>response</returns>
        Task<TResponse> SendRequestAsync<TRequest, TResponse>(string url, HttpMethod method, TRequest requestBody, Dictionary<string, string>? headers = null, bool retry = true, CancellationToken? cancellationToken = default);

        /// <summary>
        /// Sends request to SELRIDOR and returns requests result as well as error code.
        /// </summary>
        /// <typeparam name="ResponseType">response type</typeparam>
        /// <typeparam name="RequestType">request type</typeparam>
        /// <param name="url">target URL</param>
        /// <param name="method">HTTP method</param>
        /// <param name="requestBody">request body</param>
        /// <param name="headers">request headers</param>
        /// <param name="retry">determines if retry policy should be used</param>
        /// <returns>request result</returns>
        RestResponseObject<ResponseType> SendRequestWithRestResponse<ResponseType, RequestType>(string url, HttpMethod method, RequestType requestBody, Dictionary<string, string>? headers = null, bool retry = true, CancellationToken? cancellationToken = default);

        /// <summary>
        /// Sends request to SELRIDOR and returns requests result as well as error code.
        /// </summary>
        /// <typeparam name="TRequest">request type</typeparam>
        /// <typeparam name="TResponse">response type</typeparam>
        /// <param name="url">target URL</param>
        /// <param name="method">HTTP method</param>
        /// <param name="requestBody">request body</param>
        /// <param name="headers">request headers</param>
        /// <param name="retry">determines if retry policy should be used</param>
        /// <returns>request result</returns>
        Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(string url, HttpMethod method, TRequest requestBody, Dictionary<string, string>? headers = null, bool retry = true, CancellationToken? cancellationToken = default);

        /// <summary>
        /// Builds the per-element headers that stream uploads and downloads take as input.
        /// </summary>
        Dictionary<string, string> GetElementHeaders(DTO.Element el);

        /// <summary>
        /// DELETE returns the error wrapper like the POST and PUT variants; retry defaults to true.
        /// </summary>
        Task<RestResponseObject<DTO.Response.ErrorResponse>> DeleteWithErrorResponseAsync(string url, bool retry = true);

        /// <summary>
        /// Synchronous download; the caller receives the stream and is responsible for disposing
        /// it.
        /// </summary>
        System.IO.Stream GetStream(string url, Dictionary<string, string> headers);

        /// <summary>
        /// The sync upload needs fileSize up front, presumably for the content length, but takes no
        /// fileName.
        /// </summary>
        RestResponseObject<ResponseType> PutStream<ResponseType>(
            Dictionary<string, string> headers,
            long fileSize,
            Stream fileStream,
            string url,
            CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the sync PutStream, the async upload also takes fileName.
        /// </summary>
        Task<RestResponseObject<ResponseType>> PutStreamAsync<ResponseType>(
            Dictionary<string, string> headers,
            string fileName,
            long fileSize,
            Stream fileStream,
            string url,
            CancellationToken cancellationToken);
    }
}
#nullable disable
