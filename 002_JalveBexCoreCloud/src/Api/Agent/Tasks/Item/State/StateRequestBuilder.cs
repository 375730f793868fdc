#pragma warning disable CS0618
using JalveBex.Core.Cloud.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;
namespace JalveBex.Core.Cloud.Api.Agent.Tasks.Item.State {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\tasks\{guid}\state
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class StateRequestBuilder : BaseRequestBuilder
    {
        /// <summary>Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.State.StateRequestBuilder"/> and sets the default values.</summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public StateRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/tasks/{guid}/state", pathParameters)
        {
        }
        /// <summary>Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.State.StateRequestBuilder"/> and sets the default values.</summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public StateRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/tasks/{guid}/state", rawUrl)
        {
        }
        /// <summary>
        /// Updates task state of specified task
        /// </summary>
        /// <returns>A Task representing the asynchronous operation.</returns>
        /// <exception cref="global::System.ArgumentNullException">Throws when a required parameter is null</exception>
        /// <param name="body">Task state data</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
#if NETSTANDARD2_1_OR_GREATER || NETCOREAPP3_1_OR_GREATER
#nullable enable
        public async Task PutAsync(global::JalveBex.Core.Cloud.Models.TaskStateDTO body, Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#nullable restore
#else
        public async Task PutAsync(global::JalveBex.Core.Cloud.Models.TaskStateDTO body, Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#endif
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPutRequestInformation(body, requestConfiguration);
            await RequestAdapter.SendNoContentAsync(requestInfo, cancellationToken : cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Updates task state of specified task
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <exception cref="global::System.ArgumentNullException">Throws when a required parameter is null</exception>
        /// <param name="body">Task state data</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
#if NETSTANDARD2_1_OR_GREATER || NETCOREAPP3_1_OR_GREATER
#nullable enable
        public RequestInformation ToPutRequestInformation(global::JalveBex.Core.Cloud.Models.TaskStateDTO body, Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>>? requestConfiguration = default)
        {
#nullable restore
#else
        public RequestInformation ToPutRequestInformation(global::JalveBex.Core.Cloud.Models.TaskStateDTO body, Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default)
        {
#endif
            if(body == null) throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.PUT, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="JalveBex.Core.Cloud.Api.Agent.Tasks.Item.State.StateRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.State.StateRequestBuilder WithUrl(string rawUrl)
        {
            return new global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.State.StateRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Updates task state of specified task
        /// </summary>
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public class StateRequestBuilderPutRequestConfiguration : RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>
        {
        }
    }
}
#pragma warning restore CS0618
