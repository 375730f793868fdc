using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // One feature of a service, with the keys it uses for policy and request parameters and a flag
    // saying whether request parameters are required.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class ServiceFeatureDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The guid property</summary>
        public string Guid { get; set; }
        /// <summary>The name property</summary>
        public string Name { get; set; }
#nullable enable
        /// <summary>The policyKeys property</summary>
        public List<SettingKeyDTO>? PolicyKeys { get; set; }
#nullable restore
#nullable enable
        /// <summary>The requestParameterKeys property</summary>
        public List<SettingKeyDTO>? RequestParameterKeys { get; set; }
#nullable restore
#nullable enable
        /// <summary>The requiresRequestParameters property</summary>
        public bool? RequiresRequestParameters { get; set; }
#nullable restore
        /// <summary>The service property</summary>
        public ServiceDTO Service { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="ServiceFeatureDTO"/> and sets the default values.
        /// </summary>
        public ServiceFeatureDTO() {
            // The key lists start out null; only the store for unknown fields is created.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="ServiceFeatureDTO"/></returns>
        public static ServiceFeatureDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node is only checked for null and is not read.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new ServiceFeatureDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // PolicyKeys and RequestParameterKeys use the same SettingKeyDTO shape but are kept in
            // separate lists.
            return new Dictionary<string, Action<IParseNode>> {
                {"guid", n => { Guid = n.GetStringValue(); } },
                {"name", n => { Name = n.GetStringValue(); } },
                {"policyKeys", n => { PolicyKeys = n.GetCollectionOfObjectValues<SettingKeyDTO>(SettingKeyDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"requestParameterKeys", n => { RequestParameterKeys = n.GetCollectionOfObjectValues<SettingKeyDTO>(SettingKeyDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"requiresRequestParameters", n => { RequiresRequestParameters = n.GetBoolValue(); } },
                {"service", n => { Service = n.GetObjectValue<ServiceDTO>(ServiceDTO.CreateFromDiscriminatorValue); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Service is written as a full nested object; a cycle back through ServiceDTO.Features
            // would never end.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("name", Name);
            writer.WriteCollectionOfObjectValues<SettingKeyDTO>("policyKeys", PolicyKeys);
            writer.WriteCollectionOfObjectValues<SettingKeyDTO>("requestParameterKeys", RequestParameterKeys);
            writer.WriteBoolValue("requiresRequestParameters", RequiresRequestParameters);
            writer.WriteObjectValue<ServiceDTO>("service", Service);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
