using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Sent by the agent after deleting a data protector session. It reports the deleted session
    /// and can ask for the next one.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteTaskDataProtectorRequest : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Guid of the Protected Entity, for which Session needs to be deleted.</summary>
        public string ProtectedEntityGuid { get; set; }
        /// <summary>Type of onprem protected entity</summary>
        public ProtectedEntityType? ProtectedEntityType { get; set; }
        /// <summary>Next Data Protector pairing session will be sent for deletion if True</summary>
        public bool? SendNext { get; set; }
        /// <summary>Next Data Protector pairing session to be sent for Deletion. Session will only be returned if Protected Entity have no data path.</summary>
        public DeleteTaskDataProtectorSessionDTO SuccessfullyDeleted { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorRequest"/> and sets the default values.
        /// </summary>
        public DeleteTaskDataProtectorRequest() {
            // Unknown properties are kept here across deserialization.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            // There is no discriminator handling, so every node yields this base type.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Each lambda assigns one property. A value that is missing or null in the JSON leaves
            // the property at its default or sets it to null.
            return new Dictionary<string, Action<IParseNode>> {
                {"protectedEntityGuid", n => { ProtectedEntityGuid = n.GetStringValue(); } },
                {"protectedEntityType", n => { ProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>(); } },
                {"sendNext", n => { SendNext = n.GetBoolValue(); } },
                {"successfullyDeleted", n => { SuccessfullyDeleted = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO>(global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO.CreateFromDiscriminatorValue); } },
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
            // SendNext is nullable, so it has three states: true, false, or unset. Unset lets the
            // writer omit the field instead of sending false.
            writer.WriteBoolValue("sendNext", SendNext);
            // This reuses the session type that the response carries, so the deleted session can
            // be echoed back in the same shape.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO>("successfullyDeleted", SuccessfullyDeleted);
            // Written after the typed fields, so an extra property with the same name appears
            // twice in the output.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
