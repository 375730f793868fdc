/*
 * Carries the logger and the retry count, read from Configuration.ServerRetries, for
 * SelridorServerRetryHandler; a null logger throws ArgumentNullException.
 */
using JalveBex.Core.DTO;
using Serilog;
using System;

namespace JalveBex.Core.SelridorRestCommunication
{
	public sealed class SelridorServerRetryHandlerOptions
	{
		public SelridorServerRetryHandlerOptions (ILogger logger, Configuration configuration)
		{
			Logger = logger ?? throw new ArgumentNullException(nameof(logger));
			RetryLimit = configuration.ServerRetries;
		}

		public ILogger Logger { get; }
		public int RetryLimit { get; }
	}
}
