/*
 * Builds the process-wide Serilog logger from the log settings and replaces any existing one. It
 * closes the old logger, ensures the log directories exist and maps the configured level onto a
 * shared level switch. Events are then routed through filtered sub-loggers to the console, a main
 * rolling log with a compression hook, an audit log, an HTTP CSV trace and a data-verification
 * log. StartLogger runs this at startup, using defaults when no settings are given;
 * ChangeLoggerConfiguration reruns it from a full Configuration. Errors are printed to the console
 * and rethrown.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.Features.DataVerification;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Templates;
using HttpMessageLoggingHandler = JalveBex.Core.SelridorRestCommunication.HttpMessageLoggingHandler;

namespace JalveBex.Core.Infrastructure.Logging
{
	public sealed class LoggerHelper
	{
		/// <summary>
		/// This is the minimum level of the whole pipeline; every sub-logger sink is set to
		/// Verbose, so this switch alone decides what passes.
		/// </summary>
		private static LoggingLevelSwitch LevelSwitch { get; } = new(LogEventLevel.Error);

		public static void ChangeLoggerConfiguration(Configuration configuration)
		{
			try
			{
				var logConfig = configuration.Logs;
				SetUpLogger(logConfig);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
		}

		public static void StartLogger(LogConfigSection logConfig)
		{
			try
			{
				Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Loading configuration.");

				SetUpLogger(logConfig ?? new LogConfigSection());

				Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} Loading configuration succeeded.");
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}			
		}


		public static void StopLogger()
		{
			Log.CloseAndFlush();
		}


		private static void SetUpLogger(LogConfigSection logConfig)
		{
			// Closing first flushes and releases the previous logger's files before the new sinks
			// open the same paths.
			StopLogger();

			const string auditLogTemplate = $"{{Timestamp:yyyy-MM-dd HH:mm:ss.fff}} {{Message:lj}}{{NewLine}}";
			const string httpLogTemplate = $"{{Timestamp:yyyy-MM-dd HH:mm:ss.fff}}\t{{TaskId}}\t{{ThreadId}}\t{{Message:lj}}{{NewLine}}";
			const string dataVerificationTemplate = $"{{Timestamp:yyyy-MM-dd HH:mm:ss.fff}}\t{{TaskId}}\t{{Message:lj}}{{NewLine}}";
			// An event counts as audit when its message template holds all four placeholders; the
			// other two filters match on the type name in SourceContext.
			const string auditTypeExpression = "Contains(@mt, '{Operation}') and Contains(@mt, '{Account}') and Contains(@mt, '{Type}') and Contains(@mt, '{@Object}')";
			var httpLogExpression = $"Contains(SourceContext, '{typeof(HttpMessageLoggingHandler).FullName}')";
			var dataVerificationExpression = $"Contains(SourceContext, '{typeof(DataVerificationFeature).FullName}')";

			var path = !string.IsNullOrEmpty(logConfig.Path) ? logConfig.Path : Directory.GetCurrentDirectory();

			CreateDirectoryIfNotExists(path);
			// The compressed-log directory is only created here; the compression hook below writes
			// its zips next to the logs in path.
			CreateDirectoryIfNotExists(!string.IsNullOrEmpty(logConfig.PathCompressedLogs) ? logConfig.PathCompressedLogs : Directory.GetCurrentDirectory());

			// The properties file names levels TRACE, DEBUG, INFO, WARN, ERROR and FATAL; names are
			// also parsed as Serilog's, ignoring case. An unknown or empty value falls back to Error.
			var level = logConfig.Level?.ToUpperInvariant() switch
			{
				"TRACE" => LogEventLevel.Verbose,
				"INFO" => LogEventLevel.Information,
				"WARN" => LogEventLevel.Warning,
				_ => Enum.TryParse<LogEventLevel>(logConfig.Level, true, out var parsedLevel) ? parsedLevel : LogEventLevel.Error
			};

			LevelSwitch.MinimumLevel = level;

			var keywordReplacingTextFormatter = new LogTransformationFormatter();

			Log.Logger = new LoggerConfiguration()
				.MinimumLevel.ControlledBy(LevelSwitch)
				.Enrich.WithThreadId()
				.Enrich.FromLogContext()
				.WriteTo.Logger(x =>
				{
					// Returning without adding a sink leaves this sub-logger writing nowhere.
					if (!logConfig.Console)
					{
						return;
					}

					x.Filter
						.ByExcluding($"({auditTypeExpression}) or ({dataVerificationExpression})")
						.WriteTo.Console(LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [taskId={TaskId}] [threadId={ThreadId}] {Message:lj}{NewLine}{Exception}");
				})
				.WriteTo.Logger(x =>
				{
					// The main log gets every event that none of the three special filters claims.
					// Its retained count and the hook share FileCount, so Serilog's pruning of
					// .log files and the hook's pruning of zips use the same limit.
					x.Filter
						.ByIncludingOnly($"not (({auditTypeExpression}) or ({httpLogExpression}) or ({dataVerificationExpression}))")
						.WriteTo.File(
							keywordReplacingTextFormatter,
							path + "/JalveBex.log",
							LogEventLevel.Verbose,
							fileSizeLimitBytes:
							logConfig.LogFileSize,
							shared: false,
							rollingInterval: RollingInterval.Day,
							rollOnFileSizeLimit: true,
							retainedFileCountLimit: logConfig.FileCount,
							hooks: new EarlyCompressHook(path, logConfig.FileCount));
				})
				.WriteTo.Logger(x =>
				{
					if (!logConfig.AuditLog)
					{
						return;
					}

					// The audit and data-verification logs roll at 10 MiB and keep every rolled
					// file, because their limit is null.
					x.Filter
						.ByIncludingOnly(auditTypeExpression)
						.WriteTo.File(
							path + "/Audit.log",
							LogEventLevel.Verbose,
							auditLogTemplate,
							fileSizeLimitBytes: 10485760,
							shared: false,
							rollOnFileSizeLimit: true,
							retainedFileCountLimit: null);
				})
				.WriteTo.Logger(x =>
				{
					// The HTTP trace is built only when the resolved level is Verbose, that is,
					// TRACE or VERBOSE in the settings.
					if (level != LogEventLevel.Verbose)
					{
						return;
					}

					// There is no size rolling here, so once the file reaches 1 GiB Serilog stops
					// writing to it.
					x.Filter
						.ByIncludingOnly(httpLogExpression)
						.WriteTo.File(
							path + "/HttpLog.csv",
							LogEventLevel.Verbose,
							httpLogTemplate,
							fileSizeLimitBytes: 1024 * 1024 * 1024,
							shared: false,
							retainedFileCountLimit: 31);
				})
				.WriteTo.Logger(x =>
				{
					// Unlike the other optional sinks, this one has no on/off switch in the
					// settings.
					x.Filter
						.ByIncludingOnly(dataVerificationExpression)
						.WriteTo.File(
							path + "/DataVerification.log",
							LogEventLevel.Verbose,
							dataVerificationTemplate,
							fileSizeLimitBytes: 10485760,
							shared: false,
							rollOnFileSizeLimit: true,
							retainedFileCountLimit: null);
				})
				.CreateLogger();
		}

		private static void CreateDirectoryIfNotExists(string? path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}
	}
}
