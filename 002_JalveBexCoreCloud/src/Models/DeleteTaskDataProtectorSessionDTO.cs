using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Details of one data protection session that is the target of deletion.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DeleteTaskDataProtectorSessionDTO : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Path where data to be deleted is stored.</summary>
        public string BackupPath { get; set; }
        /// <summary>Directory where snapshot mount directory is</summary>
        public string MountPoint { get; set; }
        /// <summary>Cloud's Identification for a Session.</summary>
        public string SessionGuid { get; set; }
        /// <summary>Identifier for a Data Protection Session.</summary>
        public string SessionId { get; set; }
        /// <summary>Configuration guid used for this Data Protection Session</summary>
        public string SpConfigGuid { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO"/> and sets the default values.
        /// </summary>
        public DeleteTaskDataProtectorSessionDTO() {
            // Unknown properties received from the service land here.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Always constructs this type and ignores the node's content.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DeleteTaskDataProtectorSessionDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // All five fields are plain strings. No guid or path format is checked when parsing.
            return new Dictionary<string, Action<IParseNode>> {
                {"backupPath", n => { BackupPath = n.GetStringValue(); } },
                {"mountPoint", n => { MountPoint = n.GetStringValue(); } },
                {"sessionGuid", n => { SessionGuid = n.GetStringValue(); } },
                {"sessionId", n => { SessionId = n.GetStringValue(); } },
                {"spConfigGuid", n => { SpConfigGuid = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Paths are written unchanged, with no normalization, so separators and trailing
            // slashes reach the service as they were set.
            writer.WriteStringValue("backupPath", BackupPath);
            writer.WriteStringValue("mountPoint", MountPoint);
            // SessionGuid and SessionId are separate fields, one the cloud's identifier and one
            // the session's identifier. Setting one does not fill the other.
            writer.WriteStringValue("sessionGuid", SessionGuid);
            writer.WriteStringValue("sessionId", SessionId);
            writer.WriteStringValue("spConfigGuid", SpConfigGuid);
            // Extra data goes last.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
