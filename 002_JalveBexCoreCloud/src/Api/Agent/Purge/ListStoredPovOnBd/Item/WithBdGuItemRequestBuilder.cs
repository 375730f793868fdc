using JalveBex.Core.Cloud.Api.Agent.Purge.ListStoredPovOnBd.Item.Item;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Api.Agent.Purge.ListStoredPovOnBd.Item {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\purge\list-stored-pov-on-bd\{bdGuid}
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class WithBdGuItemRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The byid item request builder for the peGuid</summary>
        /// <param name="position">Unique identifier of item</param>
        /// <returns>A <see cref="WithPeGuItemRequestBuilder"/></returns>
        public WithPeGuItemRequestBuilder this[string position]
        {
            get
            {
                // The copy carries the inherited bdGuid forward with peGuid added, so both fill
                // the two-segment template of the child builder.
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                // Add throws if peGuid is already in the inherited parameters.
                urlTplParams.Add("peGuid", position);
                return new WithPeGuItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new WithBdGuItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithBdGuItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/list-stored-pov-on-bd/{bdGuid}", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new WithBdGuItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithBdGuItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/list-stored-pov-on-bd/{bdGuid}", rawUrl)
        {
        }
    }
}
