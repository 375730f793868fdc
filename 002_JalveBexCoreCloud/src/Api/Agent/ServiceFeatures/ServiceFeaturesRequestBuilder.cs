using JalveBex.Core.Cloud.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace JalveBex.Core.Cloud.Api.Agent.ServiceFeatures {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\service-features
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class ServiceFeaturesRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new ServiceFeaturesRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ServiceFeaturesRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/service-features", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new ServiceFeaturesRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ServiceFeaturesRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/service-features", rawUrl)
        {
        }
        /// <summary>
        /// Get service features of the agent.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <returns>A <see cref="RestResponse"/></returns>
        public async Task<RestResponse?> GetAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#pragma warning disable CS0612,CS0618
            var requestInfo = ToGetRequestInformation(requestConfiguration);
#pragma warning restore CS0612,CS0618
            // A null result is possible when the response has no body. The caller must handle
            // RestResponse being null, not only a failed request.
            return await RequestAdapter.SendAsync<RestResponse>(requestInfo, RestResponse.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Sets service features of the agent.
        /// </summary>
        /// <param name="body">The request body</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <returns>A <see cref="RestResponse"/></returns>
        public async Task<RestResponse?> PostAsync(ServiceFeatureDTO body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#pragma warning disable CS0612,CS0618
            // The body is checked here before any request is built, so a null body fails fast with
            // ArgumentNullException and never reaches the adapter.
            _ = body ?? throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
#pragma warning restore CS0612,CS0618
            return await RequestAdapter.SendAsync<RestResponse>(requestInfo, RestResponse.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Get service features of the agent.
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
#nullable restore
#pragma warning disable CS8625
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            // The request is built from the builder's URL template and path parameters. The
            // caller's configuration is applied next, so its headers and options go on top of this
            // base.
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            // TryAdd keeps any Accept header the configuration already set, so a caller override
            // wins over the JSON default.
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <summary>
        /// Sets service features of the agent.
        /// </summary>
        /// <param name="body">The request body</param>
        /// <returns>A <see cref="RequestInformation"/></returns>
        public RequestInformation ToPostRequestInformation(ServiceFeatureDTO body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            _ = body ?? throw new ArgumentNullException(nameof(body));
            // Configuration is applied before the body is set, so the JSON content written below
            // is the body that gets sent.
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            // The body is serialized with the adapter's JSON writer, and the content type is set
            // to application/json.
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
#pragma warning restore CS8625
        /// <returns>A <see cref="ServiceFeaturesRequestBuilder"/></returns>
        public ServiceFeaturesRequestBuilder WithUrl(string rawUrl)
        {
            // The new builder targets the raw URL as given and ignores the path parameters held by
            // this builder.
            return new ServiceFeaturesRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Get service features of the agent.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        public partial class ServiceFeaturesRequestBuilderGetRequestConfiguration : RequestConfiguration<DefaultQueryParameters>
        {
        }
        /// <summary>
        /// Sets service features of the agent.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        public partial class ServiceFeaturesRequestBuilderPostRequestConfiguration : RequestConfiguration<DefaultQueryParameters>
        {
        }
    }
}
