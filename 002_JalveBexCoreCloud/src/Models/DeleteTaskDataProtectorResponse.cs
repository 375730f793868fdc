using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// The service's reply to a data protector deletion call. It names the entity and the session
    /// to delete.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteTaskDataProtectorResponse : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Guid of the Protected Entity for which this Session is returned. The service will use this guid to post data to the correct URL as part of end of upgrade log processing.</summary>
        public string ProtectedEntityGuid { get; set; }
        /// <summary>Type of onprem protected entity</summary>
        public ProtectedEntityType? ProtectedEntityType { get; set; }
        /// <summary>Service provided Data Protection Session Information for onprem onboarding</summary>
        public DeleteTaskDataProtectorSessionDTO Session { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorResponse"/> and sets the default values.
        /// </summary>
        public DeleteTaskDataProtectorResponse() {
            // Holds properties that are not in the schema.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The parse node is validated but not inspected.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // An unrecognized enum string makes GetEnumValue return null rather than fail, which
            // leaves ProtectedEntityType null.
            return new Dictionary<string, Action<IParseNode>> {
                {"protectedEntityGuid", n => { ProtectedEntityGuid = n.GetStringValue(); } },
                {"protectedEntityType", n => { ProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>(); } },
                {"session", n => { Session = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO>(global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO.CreateFromDiscriminatorValue); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("protectedEntityGuid", ProtectedEntityGuid);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>("protectedEntityType", ProtectedEntityType);
            // A null Session is handed to the writer unchanged. The service documents that a
            // session is returned only in some cases, so callers must allow for null.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO>("session", Session);
            // Keeps unknown fields so they round-trip.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
