/*
 * Per-service object that is disposed asynchronously and carries a settable Serilog logger.
 */
using System;
using Serilog;

namespace JalveBex.Core.Infrastructure.Feature
{
    public interface IServiceProvider :
        IAsyncDisposable
    {
        ILogger Logger { get; set; }
    }
}
