using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API. The purpose is for the
    ///     <u>JALVEBEX</u> to be able to instruct Selridor to be able to reset temporary storage
    ///     containers of VERIFY BACKUPS.
    /// </summary>
    /// <seealso cref="ServiceRequest" />
    [JsonObject(MemberSerialization.OptIn)]
    public class VerificationStatusRequest
    {
        /// <summary>
        /// Required and written by name, so a VerificationStatus rename changes the wire value.
        /// </summary>
        [JsonProperty(PropertyName = "verificationStatus", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public VerificationStatus VerificationStatus { get; set; }
    }
}
