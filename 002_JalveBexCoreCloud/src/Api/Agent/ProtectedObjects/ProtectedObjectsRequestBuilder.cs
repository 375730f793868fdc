using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.DeleteTaskProcessing;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.Dir;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.ExternalSourceId;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.FileNamespace;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.Item;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.ReadyToStore;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.Restore;
using JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.RestoreFinished;
using Microsoft.Kiota.Abstractions;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Api.Agent.ProtectedObjects {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\protected-objects
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class ProtectedObjectsRequestBuilder : BaseRequestBuilder
    {
        /// <summary>The deleteTaskProcessing property</summary>
        public DeleteTaskProcessingRequestBuilder DeleteTaskProcessing
        {
            // Every child builder property makes a new instance on each access, and all of them
            // share this builder's path parameters and adapter.
            get => new DeleteTaskProcessingRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The dir property</summary>
        public DirRequestBuilder Dir
        {
            get => new DirRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The externalSourceId property</summary>
        public ExternalSourceIdRequestBuilder ExternalSourceId
        {
            get => new ExternalSourceIdRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The file property</summary>
        public FileRequestBuilder File
        {
            get => new FileRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The readyToStore property</summary>
        public ReadyToStoreRequestBuilder ReadyToStore
        {
            get => new ReadyToStoreRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The restore property</summary>
        public RestoreRequestBuilder Restore
        {
            get => new RestoreRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The restoreFinished property</summary>
        public RestoreFinishedRequestBuilder RestoreFinished
        {
            get => new RestoreFinishedRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The byid item request builder for the poGuid</summary>
        /// <param name="position">Unique identifier of item</param>
        /// <returns>A <see cref="WithPoGuItemRequestBuilder"/></returns>
        public WithPoGuItemRequestBuilder this[string position]
        {
            get
            {
                // poGuid is added to a copy of the path parameters, so this builder can be indexed
                // again with other ids.
                var urlTplParams = new Dictionary<string, object>(PathParameters);
                // Add throws if poGuid is already present in the inherited parameters.
                urlTplParams.Add("poGuid", position);
                return new WithPoGuItemRequestBuilder(urlTplParams, RequestAdapter);
            }
        }
        /// <summary>
        /// Instantiates a new ProtectedObjectsRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ProtectedObjectsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/protected-objects", pathParameters)
        {
        }
        /// <summary>
        /// Instantiates a new ProtectedObjectsRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ProtectedObjectsRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/protected-objects", rawUrl)
        {
        }
    }
}
