using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace JalveBex.Core.Cloud.Models {
    // Wire model for the options of one backup or restore task. Every property is nullable, so an
    // unset value stays distinct from false, zero or an empty list, and only the keys listed in
    // GetFieldDeserializers are mapped to properties.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class TaskOptionsDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Storage account container (required if requesting backup of Azure blobs)</summary>
        public string? Container { get; set; }
        /// <summary>Should include deleted M365 items during restore or backup</summary>
        public bool? Deleted { get; set; }
        /// <summary>Target email address (applicable for Backup destinations for Exchange only, type VaultProtectedResource only)</summary>
        public string? DestinationExternalEmail { get; set; }
        /// <summary>Target ProtectedEntity that is not stored in the Management Server of the said target Service (required when the target ProtectedEntity is not found in the Management Server and is only present in the target Service cloud). ProtectedEntity values: type User, DRIVE_CONTAINER, MAILBOX, SITE, GROUP (team only), INSTANCE (id is required), MANAGED_INSTANCE (id is required).</summary>
        public string? DestinationExternalSourceId { get; set; }
        /// <summary>Should perform a Full Backup of the M365 data (ignore any Incremental or Differential)</summary>
        public bool? ForceFullBackup { get; set; }
        /// <summary>Items to restore only. (The list of items can be retrieved by 'src' APIs. Please refer to each service API docs for details. Service support: Exchange, OneDrive)</summary>
        public List<string>? IncludeInRestore { get; set; }
        /// <summary>Should overwrite existing M365 items during restore or backup</summary>
        public bool? Overwrite { get; set; }
        /// <summary>SharePoint Online only: Source path of restore. Assumes the "drives" category is always the source of restores. (For example, "/sites/site/documentLibrary/dir1/dir2")</summary>
        public string? Path { get; set; }
        /// <summary>Point in time of backups, UTC time in milliseconds, of backup or restore (applicable for Backup/Restore Jobs only)</summary>
        public long? PointInTime { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskOptionsDTO"/> and sets the default values.
        /// </summary>
        public TaskOptionsDTO() {
            // Starts empty rather than null so that unknown keys read from the payload can be
            // stored and WriteAdditionalData can run without a null check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of <see cref="global::JalveBex.Core.Cloud.Models.TaskOptionsDTO"/> and sets the default values.
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskOptionsDTO"/></returns>
        public static global::JalveBex.Core.Cloud.Models.TaskOptionsDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node is not read here; the check only makes a null argument fail early. No
            // discriminator is used, so the result is always a plain TaskOptionsDTO.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskOptionsDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Keys are matched to the exact camelCase names the service sends; renaming one means
            // that value ends up in AdditionalData instead of its property. The same names are
            // written by Serialize, so both lists must change together.
            return new Dictionary<string, Action<IParseNode>> {
                {"container", n => { Container = n.GetStringValue(); } },
                {"deleted", n => { Deleted = n.GetBoolValue(); } },
                {"destinationExternalEmail", n => { DestinationExternalEmail = n.GetStringValue(); } },
                {"destinationExternalSourceId", n => { DestinationExternalSourceId = n.GetStringValue(); } },
                {"forceFullBackup", n => { ForceFullBackup = n.GetBoolValue(); } },
                {"includeInRestore", n => { IncludeInRestore = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                {"overwrite", n => { Overwrite = n.GetBoolValue(); } },
                {"path", n => { Path = n.GetStringValue(); } },
                {"pointInTime", n => { PointInTime = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Null properties are passed to the writer as they are; whether they are left out of
            // the output is decided by the serialization writer.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("container", Container);
            writer.WriteBoolValue("deleted", Deleted);
            writer.WriteStringValue("destinationExternalEmail", DestinationExternalEmail);
            writer.WriteStringValue("destinationExternalSourceId", DestinationExternalSourceId);
            writer.WriteBoolValue("forceFullBackup", ForceFullBackup);
            writer.WriteCollectionOfPrimitiveValues<string>("includeInRestore", IncludeInRestore);
            writer.WriteBoolValue("overwrite", Overwrite);
            writer.WriteStringValue("path", Path);
            writer.WriteLongValue("pointInTime", PointInTime);
            // Written last, so keys the model does not know about are sent back after the known
            // fields.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
