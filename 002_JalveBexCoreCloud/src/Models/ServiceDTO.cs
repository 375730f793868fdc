using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // Describes a cloud service type: its features, the setting keys it accepts and its version;
    // its features can in turn point back to a ServiceDTO.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class ServiceDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
#nullable enable
        /// <summary>The displayName property</summary>
        public string? DisplayName { get; set; }
#nullable restore
#nullable enable
        /// <summary>The features property</summary>
        public List<ServiceFeatureDTO>? Features { get; set; }
#nullable restore
        /// <summary>The guid property</summary>
        public string Guid { get; set; }
        /// <summary>The name property</summary>
        public string Name { get; set; }
        /// <summary>The settingKeys property</summary>
        public List<SettingKeyDTO> SettingKeys { get; set; }
#nullable enable
        /// <summary>The version property</summary>
        public string? Version { get; set; }
#nullable restore
        /// <summary>
        /// Instantiates a new <see cref="ServiceDTO"/> and sets the default values.
        /// </summary>
        public ServiceDTO() {
            // Collections are left null here; only AdditionalData gets an empty dictionary.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="ServiceDTO"/></returns>
        public static ServiceDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Only the base type is ever created, whatever the node holds.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new ServiceDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Parses whatever tree the JSON holds; a feature whose nested service lists features
            // again is simply read as deeper objects.
            return new Dictionary<string, Action<IParseNode>> {
                {"displayName", n => { DisplayName = n.GetStringValue(); } },
                {"features", n => { Features = n.GetCollectionOfObjectValues<ServiceFeatureDTO>(ServiceFeatureDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"guid", n => { Guid = n.GetStringValue(); } },
                {"name", n => { Name = n.GetStringValue(); } },
                {"settingKeys", n => { SettingKeys = n.GetCollectionOfObjectValues<SettingKeyDTO>(SettingKeyDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"version", n => { Version = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Writing follows object references, so a feature that holds this same ServiceDTO
            // instance through its Service property would recurse without end.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("displayName", DisplayName);
            writer.WriteCollectionOfObjectValues<ServiceFeatureDTO>("features", Features);
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("name", Name);
            writer.WriteCollectionOfObjectValues<SettingKeyDTO>("settingKeys", SettingKeys);
            writer.WriteStringValue("version", Version);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
