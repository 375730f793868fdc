using System;

namespace JalveBex.Core.Infrastructure.Diagnostics
{
    /// <summary>
    /// Collects diagnostic data for one task; disposed when the task ends.
    /// </summary>
    public interface ITaskCollector: IAsyncDisposable
    {
       /// <summary>
       /// Represents DiagnosticData object
       /// </summary>
       DiagnosticData Data { get; }

        /// <summary>
        /// Collect the data to DiagnosticData object
        /// </summary>
        void Capture(DiagnosticData data);
    }
}
