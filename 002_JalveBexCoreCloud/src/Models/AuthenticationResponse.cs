#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using JalveBex.Core.Cloud.Models;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Represents the response body of an authentication request.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class AuthenticationResponse : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>
        /// Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// The agent property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.AgentDTO? Agent { get; set; }
        /// <summary>
        /// Gets or sets the token used for authentication.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.AuthenticationResponse"/> and sets the default values.
        /// </summary>
        public AuthenticationResponse() {
            // AdditionalData starts empty rather than null, so Serialize can pass it to
            // WriteAdditionalData even when nothing unknown was read.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.AuthenticationResponse"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.AuthenticationResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            // A null parse node is rejected here, although no discriminator is read and the same
            // concrete type is always returned.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // No subtypes are chosen, so a payload always becomes a plain AuthenticationResponse
            // whatever fields it holds.
            return new global::JalveBex.Core.Cloud.Models.AuthenticationResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Keys must match the wire names exactly; a renamed key leaves its property unset and
            // the value lands in AdditionalData instead.
            return new Dictionary<string, Action<IParseNode>> {
                {"agent", n => { Agent = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.AgentDTO>(global::JalveBex.Core.Cloud.Models.AgentDTO.CreateFromDiscriminatorValue); } },
                {"token", n => { Token = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // A null writer throws before anything is written, so no partial payload is produced.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // A null Agent or Token is passed on as is; whether the key is then omitted depends on
            // the writer.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.AgentDTO>("agent", Agent);
            writer.WriteStringValue("token", Token);
            // Extra fields are written last, after the known fields; a key that duplicates a known
            // one would appear twice.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
