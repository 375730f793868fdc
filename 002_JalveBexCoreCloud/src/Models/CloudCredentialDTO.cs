#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using JalveBex.Core.Cloud.Models;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// A single credential key
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class CloudCredentialDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>
        /// Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Key name
        /// </summary>
        public ServiceSettingKey? SettingKey { get; set; }
        /// <summary>
        /// Key value
        /// </summary>
        public string? SettingValue { get; set; }
        /// <summary>
        /// Instantiates a new CloudCredentialDTO and sets the default values.
        /// </summary>
        public CloudCredentialDTO() {
            // AdditionalData starts empty so unrecognised fields can be kept and sent back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.CloudCredentialDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.CloudCredentialDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // A null parse node throws; a plain CloudCredentialDTO is always returned otherwise.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.CloudCredentialDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // SettingKey is read as a ServiceSettingKey enum; a name the enum does not know is
            // left to the parser's handling, while a missing key leaves the property null.
            return new Dictionary<string, Action<IParseNode>> {
                {"settingKey", n => { SettingKey = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ServiceSettingKey>(); } },
                {"settingValue", n => { SettingValue = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // A null writer throws before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // The key is written as an enum value, so its wire form comes from ServiceSettingKey
            // rather than from a free string.
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ServiceSettingKey>("settingKey", SettingKey);
            // SettingValue goes out as plain text through the writer, with nothing here masking or
            // encoding it.
            writer.WriteStringValue("settingValue", SettingValue);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
