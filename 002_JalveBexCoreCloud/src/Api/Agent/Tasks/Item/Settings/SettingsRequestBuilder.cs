#pragma warning disable CS0618
using JalveBex.Core.Cloud.Api.Agent.Tasks.Item.Settings.OptionalProperties;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Api.Agent.Tasks.Item.Settings {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\tasks\{guid}\settings
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class SettingsRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The optionalProperties property</summary>
        public global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.Settings.OptionalProperties.OptionalPropertiesRequestBuilder OptionalProperties
        {
            // Each access creates a new builder from this builder's path parameters, so the {guid}
            // already bound for this settings path also fills the optional-properties URL. No
            // further parameter is needed because that template adds only a literal segment.
            // Caching the result is not needed, since the builder holds no state beyond its
            // parameters and adapter.
            get => new global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.Settings.OptionalProperties.OptionalPropertiesRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.Settings.SettingsRequestBuilder"/> and sets the default values.</summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public SettingsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/tasks/{guid}/settings", pathParameters)
        {
        }
        /// <summary>Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.Settings.SettingsRequestBuilder"/> and sets the default values.</summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public SettingsRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/tasks/{guid}/settings", rawUrl)
        {
        }
    }
}
#pragma warning restore CS0618
