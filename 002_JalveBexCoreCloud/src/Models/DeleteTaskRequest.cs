using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// The agent's deletion report for one protected entity. It lists the deleted objects and can
    /// ask for more.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteTaskRequest : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Guid of the Protected Entity to Delete.</summary>
        public string ProtectedEntityGuid { get; set; }
        /// <summary>Type of onprem protected entity</summary>
        public ProtectedEntityType? ProtectedEntityType { get; set; }
        /// <summary>Indicates if next backup for Protected Entity needs to be sent. If all backup for the Protected Entity succeeded, customer will receive the remaining objects.</summary>
        public bool? SendNext { get; set; }
        /// <summary>Protected Entity that were successfully deleted.</summary>
        public List<DeleteTaskProtectedObjectWithVersionDTO> SuccessfullyDeleted { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteTaskRequest"/> and sets the default values.
        /// </summary>
        public DeleteTaskRequest() {
            // Keeps unmodelled properties across round trips.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteTaskRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node is not read and only null is rejected.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteTaskRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // An absent successfullyDeleted array stays null, so readers must check for null
            // before iterating. An empty JSON array gives an empty list.
            return new Dictionary<string, Action<IParseNode>> {
                {"protectedEntityGuid", n => { ProtectedEntityGuid = n.GetStringValue(); } },
                {"protectedEntityType", n => { ProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>(); } },
                {"sendNext", n => { SendNext = n.GetBoolValue(); } },
                {"successfullyDeleted", n => { SuccessfullyDeleted = n.GetCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO>(global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO.CreateFromDiscriminatorValue)?.AsList(); } },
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
            // A null SendNext leaves the choice of sending more to the writer's omission behavior,
            // not an explicit false.
            writer.WriteBoolValue("sendNext", SendNext);
            // Each element is written by its own Serialize method, in list order.
            writer.WriteCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO>("successfullyDeleted", SuccessfullyDeleted);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
