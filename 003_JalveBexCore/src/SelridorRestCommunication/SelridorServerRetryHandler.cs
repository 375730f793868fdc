/*
 * A DelegatingHandler that resends failed requests to the inner handler under a Polly
 * wait-and-retry policy. SendAsync builds the policy on each call, and IsHandledExceptionType
 * decides which exceptions count as transient; any other exception is logged and passed on to the
 * caller.
 */
using JalveBex.Core.DTO;
using Polly;
using Serilog;
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.SelridorRestCommunication
{
	public sealed class SelridorServerRetryHandler : DelegatingHandler
	{
		public delegate SelridorServerRetryHandler Factory(HttpMessageHandler handler, ILogger logger);

		public SelridorServerRetryHandler (HttpMessageHandler handler, SelridorServerRetryHandlerOptions options) : base(handler)
		{
			_options = options;
			_retryLimit = options.RetryLimit;
		}

		protected override async Task<HttpResponseMessage> SendAsync (HttpRequestMessage request, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			var policy = Policy
				.Handle<Exception> (IsHandledExceptionType)
				.WaitAndRetryAsync (_retryLimit,
					retryAttempt => TimeSpan.FromSeconds (Math.Pow (2, retryAttempt)),
					(ex, timeSpan, retryCount, context) =>
					{
						// Throwing here ends the retry loop before the wait once the caller has
						// cancelled.
						cancellationToken.ThrowIfCancellationRequested ();
						_options.Logger.Warning (ex, "Call to server failed, attempting to retry in {TimeSpan} (#{@RetryCount})", timeSpan, retryCount);
					});

			return await policy.ExecuteAsync (async () =>
			{
				return await base.SendAsync (request, cancellationToken);
			});
		}

		private bool IsHandledExceptionType(Exception exception)
		{
			if (exception is TaskCanceledException)
			{
				var innerException = exception.InnerException;
				// A TaskCanceledException with no inner exception is also treated as transient.
				if ((innerException is System.IO.IOException  ||
					 innerException is SocketException         ||
					 innerException == null) == true)
				{
					return true;
				}
			}
			else if (exception is HttpRequestException)
			{
				var innerException = exception.InnerException;
				if ((innerException is System.IO.IOException ||
					 innerException is SocketException) == true)
				{
					return true;
				}
			}

			_options.Logger.Error (exception, "Call to server failed");

			return false;
		}

		private readonly int _retryLimit;
		private readonly SelridorServerRetryHandlerOptions _options;
	}
}
