/*
 * Low-level HTTP client contract that sends requests with typed bodies and typed
 * RestResponseObject results, or returns a raw stream. It exposes the agent details and a settable
 * set of extra headers, and it is IDisposable.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api
{
    public interface IRestClient : IDisposable
    {
        public AgentDetails Details { get; }
        /// <summary>
        /// The property has a setter, so callers can replace the whole header dictionary.
        /// </summary>
        public Dictionary<string, string> AdditionalHttpHeaders { get; set; }

        /// <summary>
        /// Returns a System.IO.Stream, which is itself IDisposable.
        /// </summary>
        public Task<System.IO.Stream> GetStreamAsync(string url, HttpMethod method,
            CancellationToken cancellationToken);

        /// <summary>
        /// requestBody and cancellationToken are optional; an omitted body is default(TRequest),
        /// which is null for reference types.
        /// </summary>
        Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(string url,
            HttpMethod method, TRequest requestBody = default, CancellationToken cancellationToken = default);

        /// <summary>
        /// In this overload, headers and cancellationToken must both be supplied.
        /// </summary>
        Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(string url,
            HttpMethod method, TRequest requestBody, Dictionary<string, string> headers, CancellationToken cancellationToken);

        Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync(string url, CancellationToken cancellationToken);
    }
}
