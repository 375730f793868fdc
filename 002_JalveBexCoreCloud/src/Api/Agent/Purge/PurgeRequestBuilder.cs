using JalveBex.Core.Cloud.Api.Agent.Purge.DumpAllStoredPaths;
using JalveBex.Core.Cloud.Api.Agent.Purge.ListStoredPovOnBd;
using JalveBex.Core.Cloud.Api.Agent.Purge.Pov;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Api.Agent.Purge {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\purge
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class PurgeRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The dumpAllStoredPaths property</summary>
        public DumpAllStoredPathsRequestBuilder DumpAllStoredPaths
        {
            // Each access makes a new child builder that shares this builder's path parameters and
            // adapter. Nothing is cached.
            get => new DumpAllStoredPathsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new PurgeRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PurgeRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new PurgeRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PurgeRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge", rawUrl)
        {
        }
    }
}
