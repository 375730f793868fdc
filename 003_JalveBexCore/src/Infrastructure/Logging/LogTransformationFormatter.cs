/*
 * Text formatter that renders an event with an inner formatter, then replaces configured keywords
 * ignoring case and masks directories in stack trace lines before writing the result.
 */
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using System.Text.RegularExpressions;

namespace JalveBex.Core.Infrastructure.Logging
{
	public sealed class LogTransformationFormatter : ITextFormatter
	{
		private const string StackTracePattern = @"(\bin\s+)(.+)([\\\/].+:line\s+\d{1,4})";
		private readonly ITextFormatter _textFormatter;
		private readonly Dictionary<string, string> _replacements = new()
			{
				{ @"selridor", @"cloud" }
			};
		private readonly Regex _stackTraceRegex = new(StackTracePattern, RegexOptions.Compiled);

		public LogTransformationFormatter()
		{
			_textFormatter = new MessageTemplateTextFormatter("{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [taskId={TaskId}] [threadId={ThreadId}] {Message:lj}{NewLine}{Exception}");
		}

		public LogTransformationFormatter(ITextFormatter inner, Dictionary<string, string> replacements)
		{
			_textFormatter = inner;
			_replacements = replacements;
		}

		public void Format(LogEvent logEvent, TextWriter output)
		{
			using var buffer = new StringWriter();

			_textFormatter.Format(logEvent, buffer);

			var sb = buffer.ToString();

			// Pairs are applied in dictionary order, each to the output of the previous one.
			var formattedSb = _replacements.Aggregate(sb,
				(current, kvp) =>
					current.Replace(
						kvp.Key,
						kvp.Value,
						StringComparison.OrdinalIgnoreCase));

			formattedSb = _stackTraceRegex.Replace(formattedSb, @"$1***$3");

			output.Write(formattedSb);
		}
	}
}
