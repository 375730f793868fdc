#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using JalveBex.Core.Cloud.Models;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// The BackupSize_type type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class BackupSizeDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>
        /// Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Backup destination UUID
        /// </summary>
        public string? BackupDestinationGuid { get; set; }
        /// <summary>
        /// Frontend bytes
        /// </summary>
        public long? FrontendBytes { get; set; }
        /// <summary>
        /// Backed-up bytes
        /// </summary>
        public long? StoredBytes { get; set; }
        /// <summary>
        /// Instantiates a new BackupSizeDTO and sets the default values.
        /// </summary>
        public BackupSizeDTO() {
            // AdditionalData starts empty, never null, so unknown fields from the service can be
            // kept and written back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.BackupSizeDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.BackupSizeDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // A null parse node throws; otherwise a plain BackupSizeDTO is always created, as no
            // discriminator is read.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.BackupSizeDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Both byte counts are read as 64-bit longs, so sizes beyond the int range keep their
            // value; absent keys leave the properties null.
            return new Dictionary<string, Action<IParseNode>> {
                {"backupDestinationGuid", n => { BackupDestinationGuid = n.GetStringValue(); } },
                {"frontendBytes", n => { FrontendBytes = n.GetLongValue(); } },
                {"storedBytes", n => { StoredBytes = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // A null writer throws before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("backupDestinationGuid", BackupDestinationGuid);
            // Null byte counts are handed to the writer unchanged, which keeps "unknown" distinct
            // from zero bytes.
            writer.WriteLongValue("frontendBytes", FrontendBytes);
            writer.WriteLongValue("storedBytes", StoredBytes);
            // Extra fields are appended after the known ones and are not checked against them for
            // duplicate keys.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
