using JalveBex.Core.DTO;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.TaskDetails;
using System;
using System.Threading.Tasks;

#pragma warning disable SA1618

namespace JalveBex.Core.Feature
{
    /// <summary>
    /// Each service feature like Download/Upload/Restore must implement this interface.
    /// </summary>
    /// <typeparam name="T">A type of task details.</typeparam>
    public interface IFeature<in T> : IAsyncDisposable
        where T : IOffice365TaskDetails
    {
        /// <summary>
        /// Settable so the host can give each feature its own logger.
        /// </summary>
        Serilog.ILogger Logger { get; set; }

        /// <summary>
        /// Executes the task.
        /// </summary>
        /// <param name="taskDetails">Task details.</param>
        /// <returns>The task.</returns>
        Task ExecuteTaskAsync(T taskDetails, IPublicSelridorRestService restService,
            Configuration configuration);
    }

    public static class ServiceFeature
    {
        /// <summary>
        /// Factory that picks the feature implementation for a service and feature pair.
        /// </summary>
        public delegate IFeature Resolve(ServiceName service, FeatureName feature);
    }
}
