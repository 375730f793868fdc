using JalveBex.Core.Cloud.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace JalveBex.Core.Cloud.Api.Agent.Purge.ListStoredPovOnBd.Item.Item {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\purge\list-stored-pov-on-bd\{bdGuid}\{peGuid}
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class WithPeGuItemRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// Instantiates a new WithPeGuItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithPeGuItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/list-stored-pov-on-bd/{bdGuid}/{peGuid}{?pageNumber*,pageSize*}", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new WithPeGuItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithPeGuItemRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/purge/list-stored-pov-on-bd/{bdGuid}/{peGuid}{?pageNumber*,pageSize*}", rawUrl)
        {
        }
        /// <summary>
        /// This API gets  a pag list of POVs stored on the Backup Destination and the entity for which the POVs pertain to
        /// </summary>
        /// <param name="body">The request body</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <returns>A List<ProtectedObjectVersionDTO></returns>
        public async Task<List<ProtectedObjectVersionDTO>?> PostAsync(EntityContext body, Action<RequestConfiguration<WithPeGuItemRequestBuilderPostQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#pragma warning disable CS0612,CS0618
            // A null body is rejected first, so the POST never goes out without an EntityContext.
            _ = body ?? throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPostRequestInformation(body, requestConfiguration);
#pragma warning restore CS0612,CS0618
            // The response is read as a JSON array of ProtectedObjectVersionDTO. A null collection
            // comes back as null rather than an empty list.
            var result = await RequestAdapter.SendCollectionAsync<ProtectedObjectVersionDTO>(requestInfo, ProtectedObjectVersionDTO.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
            // AsList turns the returned enumerable into a List. The null-conditional keeps a
            // missing body as null.
            return result?.AsList();
        }
        /// <summary>
        /// This API gets  a pag list of POVs stored on the Backup Destination and the entity for which the POVs pertain to
        /// </summary>
        /// <param name="body">The request body</param>
        /// <returns>A <see cref="RequestInformation"/></returns>
        public RequestInformation ToPostRequestInformation(EntityContext body, Action<RequestConfiguration<WithPeGuItemRequestBuilderPostQueryParameters>>? requestConfiguration = default)
        {
            _ = body ?? throw new ArgumentNullException(nameof(body));
            // pageNumber and pageSize fill the optional query part of the template. Left unset,
            // they are dropped from the URL.
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            // Query parameters from the configuration action are applied here. Without this step,
            // paging values would never reach the URL.
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
        /// <returns>A <see cref="WithPeGuItemRequestBuilder"/></returns>
        public WithPeGuItemRequestBuilder WithUrl(string rawUrl)
        {
            return new WithPeGuItemRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// This API gets  a pag list of POVs stored on the Backup Destination and the entity for which the POVs pertain to
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public partial class WithPeGuItemRequestBuilderPostQueryParameters 
        {
            /// <summary>The pageNumber property</summary>
            [QueryParameter("pageNumber")]
            public long? PageNumber { get; set; }
            /// <summary>The pageSize property</summary>
            [QueryParameter("pageSize")]
            public long? PageSize { get; set; }
        }
        /// <summary>
        /// This API gets  a pag list of POVs stored on the Backup Destination and the entity for which the POVs pertain to
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        public partial class WithPeGuItemRequestBuilderPostRequestConfiguration : RequestConfiguration<WithPeGuItemRequestBuilderPostQueryParameters>
        {
        }
    }
}
