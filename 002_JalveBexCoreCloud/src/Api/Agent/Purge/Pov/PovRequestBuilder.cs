using JalveBex.Core.Cloud.Api.Agent.Purge.Pov.Item;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Api.Agent.Purge.Pov {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\purge\pov
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class PovRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The pov guid.</summary>
        /// <param name="position">Unique identifier of item</param>
        /// <returns>A <see cref="WithPeGuItemRequestBuilder"/></returns>
        public WithPeGuItemRequestBuilder this[string position]
        {
            // The indexer adds peGuid to a copy of the path parameters, so this builder's own
            // dictionary stays unchanged.
            get
            {
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                // Add throws if peGuid is already present. Each copy starts from this builder's
                // parameters, which under this path hold no peGuid.
                urlTplParams.Add("peGuid", position);
                return new WithPeGuItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new PovRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PovRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/pov", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new PovRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public PovRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/pov", rawUrl)
        {
        }
    }
}
