/*
 * Log record for task agents. With opt-in serialization, only the four JsonProperty members are
 * written: the level as its name and the date as the raw number given.
 */
using Newtonsoft.Json;
using Serilog.Events;
using static Newtonsoft.Json.JsonConvert;

// ReSharper disable InconsistentNaming

namespace JalveBex.Core.Infrastructure.Logging
{
	[JsonObject(MemberSerialization.OptIn)]
	public class TaskAgentLog
	{
		private LogEventLevel _level { get; }
		private string message { get; }
		private Exception? _exception { get; }
		private long _date { get; }

		public TaskAgentLog(long date, LogEventLevel level, Exception? exception, string message)
		{
			_date = date;
			_level = level;
			_exception = exception;

			this.message = message;
		}

		[JsonProperty(PropertyName = "Date")]
		public long Date => _date;

		[JsonProperty(PropertyName = "Exception")]
		public string? Exception => _exception != null ? SerializeObject(_exception) : "";

		[JsonProperty(PropertyName = "Level")]
		public string Level => _level.ToString();

		[JsonProperty(PropertyName = "Message")]
		public string Message => message[..Math.Min(message.Length, 1024)];
	}
}
