/*
 * A request body that carries a single verification status under the verificationStatus key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
	[JsonObject (MemberSerialization = MemberSerialization.OptIn)]
	public class VerificationStatusRequest
	{
		[JsonProperty (PropertyName = "verificationStatus", Required = Required.Always)]
		[JsonConverter (typeof (StringEnumConverter))]
		public VerificationStatus VerificationStatus { get; set; }
	}
}
