using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Selridor
{
    public interface IRestClient : IDisposable
    {
        AgentDetails Details { get; }

        /// <summary>
        /// Added to every request the client sends.
        /// </summary>
        Dictionary<string, string> AdditionalHttpHeaders { get; set; }

        /// <summary>
        /// Get stream in read data mode. Should be use with try catch(UnauthorizedAccessException, HttpException) block.
        /// </summary>
        /// <param name="url">Request URL.</param>
        /// <param name="headers">Headers to add.</param>
        /// <returns>Response message result stream.</returns>
        /// <exception cref="HttpRequestException">HttpRequestException - Formatted error.</exception>
        /// <exception cref="UnauthorizedAccessException">UnauthorizedAccessException - SecurityException or ax code 401(Unauthorized).</exception>
        Stream GetStream(string url, Dictionary<string, string> headers);

        /// <summary>
        /// Send request with deserialized body from rest.
        /// </summary>
        /// <typeparam name="TRequest">Request type.</typeparam>
        /// <typeparam name="TResponse">Response type.</typeparam>
        /// <param name="url">Url to send request.</param>
        /// <param name="method"><see cref="HttpMethod"/>Http method.</param>
        /// <param name="requestBody">Request type object(serialized to json with serializer).</param>
        /// <param name="headers">Headers to add.</param>
        /// <param name="retry">Retry to send request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Http result with deserialized body.</returns>
        /// <exception cref="HttpException">HttpResult contains inside.</exception>
        /// <exception cref="HttpRequestException">Formatted error.</exception>
        Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(string url,
            HttpMethod method, TRequest requestBody, Dictionary<string, string> headers = null,
            bool retry = true, CancellationToken? cancellationToken = default);

        /// <summary>
        /// Body on failure is read as an error response.
        /// </summary>
        Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync(string url);
    }
}
