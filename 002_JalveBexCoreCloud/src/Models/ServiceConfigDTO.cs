using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // One configured cloud service: its Guid, Name, the ServiceDTO it belongs to, and the settings
    // chosen for it.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class ServiceConfigDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
#nullable enable
        /// <summary>The guid property</summary>
        public string? Guid { get; set; }
#nullable restore
        /// <summary>The name property</summary>
        public string Name { get; set; }
        /// <summary>The service property</summary>
        public ServiceDTO Service { get; set; }
        /// <summary>The settings property</summary>
        public ServiceSettingDTO Settings { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="ServiceConfigDTO"/> and sets the default values.
        /// </summary>
        public ServiceConfigDTO() {
            // An empty AdditionalData means unknown fields can be copied through without a null
            // check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="ServiceConfigDTO"/></returns>
        public static ServiceConfigDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Always returns the base type; the node is only checked for null.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new ServiceConfigDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Service and Settings are parsed as nested objects, and each one keeps its own
            // unknown fields in its own AdditionalData.
            return new Dictionary<string, Action<IParseNode>> {
                {"guid", n => { Guid = n.GetStringValue(); } },
                {"name", n => { Name = n.GetStringValue(); } },
                {"service", n => { Service = n.GetObjectValue<ServiceDTO>(ServiceDTO.CreateFromDiscriminatorValue); } },
                {"settings", n => { Settings = n.GetObjectValue<ServiceSettingDTO>(ServiceSettingDTO.CreateFromDiscriminatorValue); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Guid may be null for a configuration the server has not stored yet; it is written
            // unchanged either way.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("name", Name);
            writer.WriteObjectValue<ServiceDTO>("service", Service);
            writer.WriteObjectValue<ServiceSettingDTO>("settings", Settings);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
