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
    public partial class CloudEntityImportDTO : IAdditionalDataHolder, IParsable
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
        /// Instantiates a new CloudEntityImportDTO and sets the default values.
        /// </summary>
        public CloudEntityImportDTO() {
            // AdditionalData starts empty so unrecognised fields survive a read followed by a
            // write.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.CloudEntityImportDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.CloudEntityImportDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // A null parse node throws; a plain CloudEntityImportDTO is always returned otherwise.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.CloudEntityImportDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // This reads the same two keys, in the same shape, as CloudCredentialDTO; a change to
            // one payload does not carry over to the other.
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
            // Null key or value is handed to the writer unchanged.
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ServiceSettingKey>("settingKey", SettingKey);
            writer.WriteStringValue("settingValue", SettingValue);
            // Extra fields are written after the known ones and are not checked for duplicate
            // keys.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
