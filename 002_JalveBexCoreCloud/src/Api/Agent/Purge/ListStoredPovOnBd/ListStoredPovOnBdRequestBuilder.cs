using JalveBex.Core.Cloud.Api.Agent.Purge.ListStoredPovOnBd.Item;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Api.Agent.Purge.ListStoredPovOnBd {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\purge\list-stored-pov-on-bd
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class ListStoredPovOnBdRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The byid item request builder for the bdGuid</summary>
        /// <param name="position">Unique identifier of item</param>
        /// <returns>A <see cref="WithBdGuItemRequestBuilder"/></returns>
        public WithBdGuItemRequestBuilder this[string position]
        {
            get
            {
                // The bdGuid value goes into a copy of the path parameters, so sibling builders
                // made from this one do not share it.
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                // Add throws ArgumentException if the inherited parameters already hold a bdGuid
                // key.
                urlTplParams.Add("bdGuid", position);
                return new WithBdGuItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new ListStoredPovOnBdRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ListStoredPovOnBdRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/list-stored-pov-on-bd", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new ListStoredPovOnBdRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ListStoredPovOnBdRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/list-stored-pov-on-bd", rawUrl)
        {
        }
    }
}
