using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// The service's list of protected objects the agent should delete for one entity.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteTaskResponse : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>OnPrem Protected Objects that need to be deleted. JalveBex will delete the Protected Entity from the Version specified in PovGuid.</summary>
        public List<DeleteTaskProtectedObjectWithVersionDTO> PoGuids { get; set; }
        /// <summary>Guid of the Protected Entity to Delete.</summary>
        public string ProtectedEntityGuid { get; set; }
        /// <summary>Type of onprem protected entity</summary>
        public ProtectedEntityType? ProtectedEntityType { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteTaskResponse"/> and sets the default values.
        /// </summary>
        public DeleteTaskResponse() {
            // Collects properties not defined in the model.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteTaskResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Always the base type, whatever the node holds.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteTaskResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Despite its name, PoGuids holds whole objects with version and configuration guids,
            // not strings. A missing array gives null.
            return new Dictionary<string, Action<IParseNode>> {
                {"poGuids", n => { PoGuids = n.GetCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO>(global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"protectedEntityGuid", n => { ProtectedEntityGuid = n.GetStringValue(); } },
                {"protectedEntityType", n => { ProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Element order is kept as given, and the agent deletes each object from the version
            // in its PovGuid.
            writer.WriteCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO>("poGuids", PoGuids);
            writer.WriteStringValue("protectedEntityGuid", ProtectedEntityGuid);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>("protectedEntityType", ProtectedEntityType);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
