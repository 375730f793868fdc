#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;
namespace JalveBex.Core.Cloud.Api.Agent.Tasks.Item.ConvertToForceFullBackup {
    /// <summary>
    /// Builds and executes requests for operations under \api\agent\tasks\{guid}\convert-to-force-full-backup
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class ConvertToForceFullBackupRequestBuilder : BaseRequestBuilder
    {
        /// <summary>Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.ConvertToForceFullBackup.ConvertToForceFullBackupRequestBuilder"/> and sets the default values.</summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ConvertToForceFullBackupRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/tasks/{guid}/convert-to-force-full-backup", pathParameters)
        {
        }
        /// <summary>Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.ConvertToForceFullBackup.ConvertToForceFullBackupRequestBuilder"/> and sets the default values.</summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ConvertToForceFullBackupRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent/tasks/{guid}/convert-to-force-full-backup", rawUrl)
        {
        }
        /// <summary>
        /// Converts the current task backup into a force full backup for a Synthetic Full task type
        /// </summary>
        /// <returns>A Task representing the asynchronous operation.</returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
#if NETSTANDARD2_1_OR_GREATER || NETCOREAPP3_1_OR_GREATER
#nullable enable
        public async Task PostAsync(Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#nullable restore
#else
        public async Task PostAsync(Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default, CancellationToken cancellationToken = default)
        {
#endif
            var requestInfo = ToPostRequestInformation(requestConfiguration);
            await RequestAdapter.SendNoContentAsync(requestInfo, cancellationToken : cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Converts the current task backup into a force full backup for a Synthetic Full task type
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
#if NETSTANDARD2_1_OR_GREATER || NETCOREAPP3_1_OR_GREATER
#nullable enable
        public RequestInformation ToPostRequestInformation(Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>>? requestConfiguration = default)
        {
#nullable restore
#else
        public RequestInformation ToPostRequestInformation(Action<RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>> requestConfiguration = default)
        {
#endif
            var requestInfo = new RequestInformation(Method.POST, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            return requestInfo;
        }
        /// <summary>
        /// Returns a request builder with the provided arbitrary URL. Using this method means any other path or query parameters are ignored.
        /// </summary>
        /// <returns>A <see cref="JalveBex.Core.Cloud.Api.Agent.Tasks.Item.ConvertToForceFullBackup.ConvertToForceFullBackupRequestBuilder"/></returns>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        public global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.ConvertToForceFullBackup.ConvertToForceFullBackupRequestBuilder WithUrl(string rawUrl)
        {
            return new global::JalveBex.Core.Cloud.Api.Agent.Tasks.Item.ConvertToForceFullBackup.ConvertToForceFullBackupRequestBuilder(rawUrl, RequestAdapter);
        }
        /// <summary>
        /// Converts the current task backup into a force full backup for a Synthetic Full task type
        /// </summary>
        [Obsolete("This class is deprecated. Please use the generic RequestConfiguration class generated by the generator.")]
        [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
        public class ConvertToForceFullBackupRequestBuilderPostRequestConfiguration : RequestConfiguration<global::Microsoft.Kiota.Abstractions.DefaultQueryParameters>
        {
        }
    }
}
#pragma warning restore CS0618
