using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Asks for every stored path of a protected entity to be dumped to a file.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public class DumpAllStoredPathsRequest : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Guid of the destination to which all backups are pointed to.</summary>
        public string BackupDestinationGuid { get; set; }
        /// <summary>Filepath of the dump file.</summary>
        public string DumpFilePath { get; set; }
        /// <summary>Any other configurations and information that the service needs.</summary>
        public EntityContext EntityContext { get; set; }
        /// <summary>Guid of the Protected Entity of the path we are dumping.</summary>
        public string ProtectedEntityGuid { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.DumpAllStoredPathsRequest"/> and sets the default values.
        /// </summary>
        public DumpAllStoredPathsRequest() {
            // Unknown properties from the wire are kept here.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.DumpAllStoredPathsRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            // No subtype selection. The node is only checked for null.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.DumpAllStoredPathsRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // EntityContext is parsed through its own factory and field map. When it is absent,
            // the property stays null.
            return new Dictionary<string, Action<IParseNode>> {
                {"backupDestinationGuid", n => { BackupDestinationGuid = n.GetStringValue(); } },
                {"dumpFilePath", n => { DumpFilePath = n.GetStringValue(); } },
                {"entityContext", n => { EntityContext = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.EntityContext>(global::JalveBex.Core.Cloud.Models.EntityContext.CreateFromDiscriminatorValue); } },
                {"protectedEntityGuid", n => { ProtectedEntityGuid = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("backupDestinationGuid", BackupDestinationGuid);
            // DumpFilePath is written unchanged. Any checking or creation of the path happens
            // elsewhere.
            writer.WriteStringValue("dumpFilePath", DumpFilePath);
            // A null context is passed to the writer, which handles it.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.EntityContext>("entityContext", EntityContext);
            writer.WriteStringValue("protectedEntityGuid", ProtectedEntityGuid);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
