/*
 * Settings for ThrottlingHandler. Logger and mediator are required and throw ArgumentNullException
 * when null; the task id may be null. The request cap and window length are set per instance. The
 * delay, random and clock functions are optional, and when they are left null the handler uses its
 * own defaults.
 */
using System;
using JalveBex.Core.Infrastructure.Helpers;
using MediatR;
using Serilog;

#nullable enable

namespace JalveBex.Core.Selridor
{
    public delegate DateTimeOffset UtcNow();

    public sealed class ThrottlingHandlerOptions
    {
        public ThrottlingHandlerOptions(ILogger logger, IMediator mediator, string? taskId, int requestLimit,
            TimeSpan timeLimit)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            TaskId = taskId;
            RequestLimit = requestLimit;
            TimeLimit = timeLimit;
        }

        public ILogger Logger { get; }
        public IMediator Mediator { get; }
        public DelayAsync? DelayAsync { get; set; }
        public RandomInt? RandomInt { get; set; }
        public UtcNow? UtcNow { get; set; }
        public int RequestLimit { get; set; }
        public TimeSpan TimeLimit { get; set; }
        public string? TaskId { get; }
    }
}
