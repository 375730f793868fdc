using System;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Infrastructure.Feature
{
    /// <summary>
    /// One feature of one service. T is contravariant, so a feature for a base task type also
    /// accepts derived task types.
    /// </summary>
    public interface IFeature<in T> : IAsyncDisposable
        where T : ICloudTask {
        ILogger Logger { get; set; }

        /// <summary>
        /// Every dependency is passed in for each call. The feature gets the task, the server
        /// client, the configuration, error handling, progress reporting and the stream
        /// materializer.
        /// </summary>
        Task ExecuteTaskAsync(T cloudTask, IPublicCloudRestService restService, Configuration configuration,
            ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, Akka.Streams.ActorMaterializer actorMaterializer);
    }

    /// <summary>
    /// A feature as the scanner finds it and the container resolves it by name: it runs any cloud
    /// task.
    /// </summary>
    public interface IFeature : IFeature<ICloudTask>
    {
    }
}
