using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Request to delete stored protected object versions, identified by their guids, within one
    /// entity context.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteStoredPOVDTO : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Service provided Entity Context</summary>
        public EntityContext EntityContext { get; set; }
        /// <summary>Protected Object Version Guids</summary>
        public List<string> PovGuids { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteStoredPOVDTO"/> and sets the default values.
        /// </summary>
        public DeleteStoredPOVDTO() {
            // Collects unknown JSON properties so they survive a read and write round trip.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteStoredPOVDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Always returns this exact type. The parse node is only checked for null.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteStoredPOVDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // AsList turns the parsed enumerable into a List. When the collection is absent, the
            // null-conditional leaves PovGuids null, not an empty list.
            return new Dictionary<string, Action<IParseNode>> {
                {"entityContext", n => { EntityContext = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.EntityContext>(global::JalveBex.Core.Cloud.Models.EntityContext.CreateFromDiscriminatorValue); } },
                {"povGuids", n => { PovGuids = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // The nested context serializes itself through its own Serialize method.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.EntityContext>("entityContext", EntityContext);
            // Keeps the list order of PovGuids. Duplicates are written as they are.
            writer.WriteCollectionOfPrimitiveValues<string>("povGuids", PovGuids);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
