/*
 * Wraps an Exchange synchronization state string and round-trips it as JSON of the form
 * {"syncState": value}. ToString writes that JSON, and the second constructor reads it back.
 */
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;

namespace JalveBex.Core.Office365.DTO.EWS
{
	public sealed class SynchronizationState
	{
		public SynchronizationState(string value = null)
		{
			_state = new State() { Value = value };
		}

		public SynchronizationState(ILogger logger,
									string optionalParameterValue)
		{
			if (string.IsNullOrWhiteSpace(optionalParameterValue) == true)
			{
				throw new ArgumentException("optionalParameterValue cannot be null, empty or consists only of white-space characters");
			}

			try
			{
				// If the JSON is malformed, the exception is only logged and _state stays null, so
				// Value is null and IsSet is false; the JSON text null also leaves _state null.
				_state = JsonConvert.DeserializeObject<State>(optionalParameterValue);
			}
			catch (JsonReaderException jsonReaderException)
			{
				logger.ErrorWithSource(jsonReaderException, "has thrown an exception");
			}
		}

		public string Value
		{
			get
			{
				return _state?.Value;
			}
		}

		public bool IsSet
		{
			get
			{
				return _state?.Value != null;
			}
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private sealed class State
		{
			[JsonProperty(PropertyName = "syncState")]
			public string Value { get; set; }
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject(_state);
		}

		private readonly State _state;
	}
}
