using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Pairs a protected object with the version and configuration it is tied to. Used both in
    /// delete instructions and in delete results.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteTaskProtectedObjectWithVersionDTO : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Guid of the Protected Entity JalveBex was trying to delete.</summary>
        public string PoGuid { get; set; }
        /// <summary>Guid of the Protected Entity Version that Protected Entity from PoGuid in QuiesceResponse was restored from</summary>
        public string PovGuid { get; set; }
        /// <summary>Guid of the Configuration (from Restore Session) for which teh Protected Entity from PovGuid was protected.</summary>
        public string SpConfigGuid { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO"/> and sets the default values.
        /// </summary>
        public DeleteTaskProtectedObjectWithVersionDTO() {
            // Unrecognized properties are stored here.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // This is the factory passed to collection parsing, so it runs once per array element.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteTaskProtectedObjectWithVersionDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // The three guids are independent strings. Nothing here checks that they belong
            // together.
            return new Dictionary<string, Action<IParseNode>> {
                {"poGuid", n => { PoGuid = n.GetStringValue(); } },
                {"povGuid", n => { PovGuid = n.GetStringValue(); } },
                {"spConfigGuid", n => { SpConfigGuid = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Null guids are passed to the writer. Each element in a collection is written through
            // this method.
            writer.WriteStringValue("poGuid", PoGuid);
            writer.WriteStringValue("povGuid", PovGuid);
            writer.WriteStringValue("spConfigGuid", SpConfigGuid);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
