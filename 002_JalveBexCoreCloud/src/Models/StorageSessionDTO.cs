using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
namespace JalveBex.Core.Cloud.Models {
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class StorageSessionDTO : IAdditionalDataHolder, IParsable {
        /// <summary>The backupDestinationGuid property</summary>
#nullable enable
        public string? BackupDestinationGuid { get; set; }
#nullable restore
        /// <summary>The backupPath property</summary>
#nullable enable
        public string? BackupPath { get; set; }
#nullable restore
        /// <summary>The compressionType property</summary>
#nullable enable
        public string? CompressionType { get; set; }
#nullable restore
        /// <summary>Protected resource GUID from which this session came. Matches the 'source.guid' property of CloudTask</summary>
#nullable enable
        public string? Guid { get; set; }
#nullable restore
        /// <summary>The mfObjectName property</summary>
#nullable enable
        public string? MfObjectName { get; set; }
#nullable restore
        /// <summary>The mfSessionId property</summary>
#nullable enable
        public string? MfSessionId { get; set; }
#nullable restore
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.StorageSessionDTO"/> and sets the default values.
        /// </summary>
#nullable enable
        public StorageSessionDTO() {
            // Always starts empty so WriteAdditionalData in Serialize never gets null.
            AdditionalData = new Dictionary<string, object>();
        }
#nullable restore
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.StorageSessionDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.StorageSessionDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node is only null-checked; every call returns a plain StorageSessionDTO.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.StorageSessionDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
#nullable enable
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // All six fields are read as strings; a key renamed here no longer fills its property,
            // and the value goes to AdditionalData.
            return new Dictionary<string, Action<IParseNode>> {
                { "backupDestinationGuid", n => { BackupDestinationGuid = n.GetStringValue(); } },
                { "backupPath", n => { BackupPath = n.GetStringValue(); } },
                { "compressionType", n => { CompressionType = n.GetStringValue(); } },
                { "guid", n => { Guid = n.GetStringValue(); } },
                { "mfObjectName", n => { MfObjectName = n.GetStringValue(); } },
                { "mfSessionId", n => { MfSessionId = n.GetStringValue(); } },
            };
        }
#nullable restore
#nullable enable
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Throws on a null writer before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("backupDestinationGuid", BackupDestinationGuid);
            writer.WriteStringValue("backupPath", BackupPath);
            writer.WriteStringValue("compressionType", CompressionType);
            // Guid keeps the same JSON key as Site and SiteDTO, so it has to be renamed in step
            // with the reader above.
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("mfObjectName", MfObjectName);
            writer.WriteStringValue("mfSessionId", MfSessionId);
            // Keeps the round trip whole by writing back properties this model does not know.
            writer.WriteAdditionalData(AdditionalData);
        }
#nullable restore
    }
}
