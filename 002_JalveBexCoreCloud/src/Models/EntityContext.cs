using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Any other configurations and information that the service needs
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class EntityContext : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>directory where all agent data is stored</summary>
        public string DbDir { get; set; }
        /// <summary>Service feature</summary>
        public ServiceFeature? Feature { get; set; }
        /// <summary>Guid of the entity needed in the context</summary>
        public string Guid { get; set; }
        /// <summary>Mapped Protected Entity Type</summary>
        public ProtectedEntityType? MappedProtectedEntityType { get; set; }
        /// <summary>Protected Entity Type used by the service</summary>
        public VPProtectedEntityType? Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.EntityContext"/> and sets the default values.
        /// </summary>
        public EntityContext() {
            // Holds properties outside the schema, so context fields added later by the service
            // survive being passed back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.EntityContext CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Called for every nested entityContext. The node is used only for the null check.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.EntityContext();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Type and MappedProtectedEntityType come from two different enums. Each is parsed on
            // its own, and neither is derived from the other.
            return new Dictionary<string, Action<IParseNode>> {
                {"dbDir", n => { DbDir = n.GetStringValue(); } },
                {"feature", n => { Feature = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ServiceFeature>(); } },
                {"guid", n => { Guid = n.GetStringValue(); } },
                {"mappedProtectedEntityType", n => { MappedProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>(); } },
                {"type", n => { Type = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.VPProtectedEntityType>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // DbDir is sent as a raw string with no path validation.
            writer.WriteStringValue("dbDir", DbDir);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ServiceFeature>("feature", Feature);
            writer.WriteStringValue("guid", Guid);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>("mappedProtectedEntityType", MappedProtectedEntityType);
            // The wire name "type" maps to the service's own enum, not the mapped on-premises
            // type.
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.VPProtectedEntityType>("type", Type);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
