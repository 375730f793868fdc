/*
 * Disposable progress reporter that holds current diagnostic data, records progress synchronously
 * and sends the last progress asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Infrastructure.Diagnostics
{
    public interface ITaskProgressSender : IDisposable
    {
        DiagnosticData Data { get; }
        void SetProgress(DiagnosticData data);
        Task SendLastProgressAsync(DiagnosticData data);
    }
}
