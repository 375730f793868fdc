using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.TaskDetails;
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Feature
{
    /// <summary>
    /// Service provider.
    /// </summary>
    public interface IServiceProvider : IAsyncDisposable
    {
        /// <summary>
        /// Settable so the host can supply a logger.
        /// </summary>
        Serilog.ILogger Logger { get; set; }

        /// <summary>
        /// Verifies if task details is valid.
        /// </summary>
        /// <param name="taskDetails">Task details.</param>
        void VerifyServiceConfiguration(IOffice365TaskDetails taskDetails, ISelridorRestService selridorRestService);
    }

    public static class ServiceProvider
    {
        /// <summary>
        /// Factory that picks the provider for a given service.
        /// </summary>
        public delegate IServiceProvider Resolve(ServiceName service);
    }
}
