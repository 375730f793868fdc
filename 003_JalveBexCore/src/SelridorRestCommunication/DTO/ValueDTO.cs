/*
 * Wraps one value of type T under the "value" key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
	public class ValueDTO<T>
	{
		[JsonProperty("value")]
		public T Value { get; set; }
	}
}
