using System;
using System.Collections.Generic;
using Microsoft.Kiota.Abstractions.Extensions;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class TaskStateSummaryDTO : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Rule with account which entity is associated with</summary>
        public string? Account { get; set; }
        /// <summary>Action with target protected entity</summary>
        public string? Action { get; set; }
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Backup transfer time until a last failure or in complete status</summary>
        public long? BackupTransferTime { get; set; }
        /// <summary>Actual content is written and calculated correctly</summary>
        public long? Correct { get; set; }
        /// <summary>Actual content is corrupted</summary>
        public long? Corrupted { get; set; }
        /// <summary>Some content is not written</summary>
        public long? Failed { get; set; }
        /// <summary>Actual content was corrupted but fixed</summary>
        public long? Fixed { get; set; }
        /// <summary>Some content is not written but it can be written later</summary>
        public bool? Partial { get; set; }
        /// <summary>Total object size</summary>
        public long? Size { get; set; }
        /// <summary>Directories count in objects are included to backups</summary>
        public long? TotalDirectories { get; set; }
        /// <summary>Total failed objects</summary>
        public long? TotalFailedObjects { get; set; }
        /// <summary>Total objects</summary>
        public long? TotalObjects { get; set; }
        /// <summary>Total directories which included to a backup content</summary>
        public long? TotalProcessedDirectories { get; set; }
        /// <summary>Total skipped objects</summary>
        public long? TotalSkippedObjects { get; set; }
        /// <summary>Total successful objects</summary>
        public long? TotalSuccessfulObjects { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO"/> and sets the default values.
        /// </summary>
        public TaskStateSummaryDTO() {
            // Starts empty so fields without a matching key in the deserializer map can be kept
            // here and written back out by Serialize.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node even though the node is not read further. Every JSON shape
            // maps to this one class, with no subtype chosen.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // A new map is built on each call, so the lambdas always write into this instance.
            // Keys are case-sensitive and must match the names Serialize writes, or a value read
            // in will not round-trip.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"account", n => { Account = n.GetStringValue(); } },
                {"action", n => { Action = n.GetStringValue(); } },
                {"backupTransferTime", n => { BackupTransferTime = n.GetLongValue(); } },
                {"correct", n => { Correct = n.GetLongValue(); } },
                {"corrupted", n => { Corrupted = n.GetLongValue(); } },
                {"failed", n => { Failed = n.GetLongValue(); } },
                {"fixed", n => { Fixed = n.GetLongValue(); } },
                {"partial", n => { Partial = n.GetBoolValue(); } },
                {"size", n => { Size = n.GetLongValue(); } },
                {"totalDirectories", n => { TotalDirectories = n.GetLongValue(); } },
                {"totalFailedObjects", n => { TotalFailedObjects = n.GetLongValue(); } },
                {"totalObjects", n => { TotalObjects = n.GetLongValue(); } },
                {"totalProcessedDirectories", n => { TotalProcessedDirectories = n.GetLongValue(); } },
                {"totalSkippedObjects", n => { TotalSkippedObjects = n.GetLongValue(); } },
                {"totalSuccessfulObjects", n => { TotalSuccessfulObjects = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails here before any field is written, so a partial object is never
            // produced.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            // The JSON names written here must stay the same as the keys in GetFieldDeserializers,
            // or data written by this model cannot be read back into it.
            writer.WriteStringValue("account", Account);
            writer.WriteStringValue("action", Action);
            writer.WriteLongValue("backupTransferTime", BackupTransferTime);
            writer.WriteLongValue("correct", Correct);
            writer.WriteLongValue("corrupted", Corrupted);
            writer.WriteLongValue("failed", Failed);
            writer.WriteLongValue("fixed", Fixed);
            // Partial is the only boolean. All the counters and sizes are nullable longs, so an
            // absent field stays null rather than becoming zero.
            writer.WriteBoolValue("partial", Partial);
            writer.WriteLongValue("size", Size);
            writer.WriteLongValue("totalDirectories", TotalDirectories);
            writer.WriteLongValue("totalFailedObjects", TotalFailedObjects);
            writer.WriteLongValue("totalObjects", TotalObjects);
            writer.WriteLongValue("totalProcessedDirectories", TotalProcessedDirectories);
            writer.WriteLongValue("totalSkippedObjects", TotalSkippedObjects);
            writer.WriteLongValue("totalSuccessfulObjects", TotalSuccessfulObjects);
            // Extra data is written after the known fields. If AdditionalData holds a key that is
            // also a known field name, the output can contain that name twice.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class Token : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Token for next step. Using this value as input for nextToken or prevToken</summary>
        public string? DeltaToken { get; set; }
        /// <summary>Token for next step. Using this value as input for nextToken or prevToken</summary>
        public string? SkipToken { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.Token"/> and sets the default values.
        /// </summary>
        public Token() {
            // Starts empty so fields not named deltaToken or skipToken are kept and sent back on
            // Serialize.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.Token"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.Token CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not read otherwise, because Token has no
            // subtypes.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.Token();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // Only these two keys are mapped. Any other key from the response goes to
            // AdditionalData.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"deltaToken", n => { DeltaToken = n.GetStringValue(); } },
                {"skipToken", n => { SkipToken = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            // Both tokens are written as they are, with no check that either one is set. A caller
            // paging with them must handle both being null.
            writer.WriteStringValue("deltaToken", DeltaToken);
            writer.WriteStringValue("skipToken", SkipToken);
            // Written after the known fields. Keys in AdditionalData are not checked against
            // deltaToken or skipToken.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class UnprotectedObject : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>VM guid which is provided by the caller service, e.g. VMM.</summary>
        public string? ExternalSourceId { get; set; }
        /// <summary>Object metadata (in json format)</summary>
        public string? Metadata { get; set; }
        /// <summary>Object type (is used to differ objects, which were moved to trash from other agent, vCenter, during discovery)</summary>
        public string? Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.UnprotectedObject"/> and sets the default values.
        /// </summary>
        public UnprotectedObject() {
            // Starts empty so fields outside the three mapped ones are kept for the round trip.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.UnprotectedObject"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.UnprotectedObject CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not otherwise read, so Type does not select a
            // subclass.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.UnprotectedObject();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // Metadata is read as a plain string. Any JSON it carries stays unparsed, and its
            // content is not checked here.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                {"metadata", n => { Metadata = n.GetStringValue(); } },
                {"type", n => { Type = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails before any output is made.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteStringValue("metadata", Metadata);
            writer.WriteStringValue("type", Type);
            // Written last, so extra keys follow externalSourceId, metadata and type in the
            // output.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class UpdateFeatureToggleRequest : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Current value of toggle</summary>
        public string? CurrentValue { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.UpdateFeatureToggleRequest"/> and sets the default values.
        /// </summary>
        public UpdateFeatureToggleRequest() {
            // Starts empty so unknown fields in a toggle update are kept and sent back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.UpdateFeatureToggleRequest"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.UpdateFeatureToggleRequest CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not read otherwise.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.UpdateFeatureToggleRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // CurrentValue is read as a string whatever the toggle's meaning, so any typed value
            // has to be parsed by the caller.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"currentValue", n => { CurrentValue = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails before anything is written.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            writer.WriteStringValue("currentValue", CurrentValue);
            // Written after currentValue. A currentValue key inside AdditionalData would be
            // written a second time.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class UploadResult : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Guids of POVs, which were not found</summary>
        public List<string>? NotFoundPovGuids { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.UploadResult"/> and sets the default values.
        /// </summary>
        public UploadResult() {
            // Starts empty so unknown fields in an upload result are kept.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.UploadResult"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.UploadResult CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not read otherwise.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.UploadResult();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // When the collection is absent, the null-conditional leaves NotFoundPovGuids null
            // rather than an empty list. Callers must tell null apart from empty. Entries are kept
            // as strings, in the order given, and duplicates are not removed.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"notFoundPovGuids", n => { NotFoundPovGuids = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails before anything is written.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            // The list is written as it stands, including a null list.
            writer.WriteCollectionOfPrimitiveValues<string>("notFoundPovGuids", NotFoundPovGuids);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class User : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>User login / email</summary>
        public string? Email { get; set; }
        /// <summary>User unques identifier in external system</summary>
        public string? ExternalSourceId { get; set; }
        /// <summary>User GUID</summary>
        public string? Guid { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.User"/> and sets the default values.
        /// </summary>
        public User() {
            // Starts empty so unknown user fields are kept for the round trip.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.User"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.User CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not read otherwise.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.User();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // Guid is kept as a string and not parsed, so a value that is not in GUID form is
            // accepted here.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"email", n => { Email = n.GetStringValue(); } },
                {"externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                {"guid", n => { Guid = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails before anything is written.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            writer.WriteStringValue("email", Email);
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteStringValue("guid", Guid);
            // Written after the three known fields.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class UserDTO : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Email</summary>
        public string? Email { get; set; }
        /// <summary>User unques identifier in external system</summary>
        public string? ExternalSourceId { get; set; }
        /// <summary>First name</summary>
        public string? FirstName { get; set; }
        /// <summary>User GUID</summary>
        public string? Guid { get; set; }
        /// <summary>Last name</summary>
        public string? LastName { get; set; }
        /// <summary>User name</summary>
        public string? Name { get; set; }
        /// <summary>Purpose of usage, i.e. personal trial or test</summary>
        public string? UserPurpose { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.UserDTO"/> and sets the default values.
        /// </summary>
        public UserDTO() {
            // Starts empty so fields outside the seven mapped ones are kept.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.UserDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.UserDTO CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not read otherwise.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.UserDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // Email, externalSourceId and guid use the same JSON names as in User, but the two
            // classes stay separate types with no shared base.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"email", n => { Email = n.GetStringValue(); } },
                {"externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                {"firstName", n => { FirstName = n.GetStringValue(); } },
                {"guid", n => { Guid = n.GetStringValue(); } },
                {"lastName", n => { LastName = n.GetStringValue(); } },
                {"name", n => { Name = n.GetStringValue(); } },
                {"userPurpose", n => { UserPurpose = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails before anything is written.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            writer.WriteStringValue("email", Email);
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteStringValue("firstName", FirstName);
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("lastName", LastName);
            writer.WriteStringValue("name", Name);
            writer.WriteStringValue("userPurpose", UserPurpose);
            // Written after the known fields, so a duplicate key in AdditionalData shows up a
            // second time.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Open API specification
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class VersionDTO : global::Microsoft.Kiota.Abstractions.Serialization.IAdditionalDataHolder, global::Microsoft.Kiota.Abstractions.Serialization.IParsable 
#pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>If mode is asynced: id of async task; otherwise — string interpretation of response code</summary>
        public string? Value { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.VersionDTO"/> and sets the default values.
        /// </summary>
        public VersionDTO() {
            // Starts empty so unknown fields in a version response are kept.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.VersionDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.VersionDTO CreateFromDiscriminatorValue(global::Microsoft.Kiota.Abstractions.Serialization.IParseNode parseNode) {
            // Throws on a null node. The node is not read otherwise.
            _ = parseNode ?? throw new global::System.ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.VersionDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> GetFieldDeserializers() {
            // Value is always a string. Whether it holds a task id or a response code is not
            // marked in this model.
            return new Dictionary<string, Action<global::Microsoft.Kiota.Abstractions.Serialization.IParseNode>> {
                {"value", n => { Value = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(global::Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter writer) {
            // A null writer fails before anything is written.
            _ = writer ?? throw new global::System.ArgumentNullException(nameof(writer));
            writer.WriteStringValue("value", Value);
            // Written after value.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
namespace JalveBex.Core.Cloud.Api {
    /// <summary>
    /// Builds and executes requests for operations under /api
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class ApiRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder 
#pragma warning restore CS1591
    {
        /// <summary>
        /// The agent property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.AgentRequestBuilder Agent {
            // A new builder is made on each access and given this builder's PathParameters and
            // RequestAdapter, so the child path is built on the same base URL. Caching the builder
            // would share state between callers.
            get => new global::JalveBex.Core.Cloud.Api.Agent.AgentRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.ApiRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ApiRequestBuilder(Dictionary<string, object> pathParameters, global::Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.ApiRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ApiRequestBuilder(string rawUrl, global::Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api", rawUrl) {
        }
    }
}
namespace JalveBex.Core.Cloud.Api.Agent {
    /// <summary>
    /// Builds and executes requests for operations under /api/agent
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
#pragma warning disable CS1591
    public class AgentRequestBuilder : global::Microsoft.Kiota.Abstractions.BaseRequestBuilder 
#pragma warning restore CS1591
    {
        /// <summary>
        /// The agents property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.Agents.AgentsRequestBuilder Agents {
            // Each child builder below is made fresh on every access and shares this builder's
            // path parameters and adapter. Its own template then appends a segment under
            // /api/agent.
            get => new global::JalveBex.Core.Cloud.Api.Agent.Agents.AgentsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The asyncJob property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.AsyncJob.AsyncJobRequestBuilder AsyncJob {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.AsyncJob.AsyncJobRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The auth property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.Auth.AuthRequestBuilder Auth {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.Auth.AuthRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The featureToggles property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.FeatureToggles.FeatureTogglesRequestBuilder FeatureToggles {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.FeatureToggles.FeatureTogglesRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The protectedEntity property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.ProtectedEntity.ProtectedEntityRequestBuilder ProtectedEntity {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.ProtectedEntity.ProtectedEntityRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The protectedObjects property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.ProtectedObjectsRequestBuilder ProtectedObjects {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.ProtectedObjects.ProtectedObjectsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The purge property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.Purge.PurgeRequestBuilder Purge {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.Purge.PurgeRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The serviceFeatures property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.ServiceFeatures.ServiceFeaturesRequestBuilder ServiceFeatures {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.ServiceFeatures.ServiceFeaturesRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The services property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.Services.ServicesRequestBuilder Services {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.Services.ServicesRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The tasks property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.Tasks.TasksRequestBuilder Tasks {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.Tasks.TasksRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The unprotectedObjects property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.UnprotectedObjects.UnprotectedObjectsRequestBuilder UnprotectedObjects {
            // Made fresh on each access, with the same path parameters as this builder.
            get => new global::JalveBex.Core.Cloud.Api.Agent.UnprotectedObjects.UnprotectedObjectsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The version property
        /// </summary>
        public global::JalveBex.Core.Cloud.Api.Agent.VersionNamespace.VersionRequestBuilder Version {
            // The property is named Version, but its builder type sits in VersionNamespace so that
            // it does not clash with System.Version.
            get => new global::JalveBex.Core.Cloud.Api.Agent.VersionNamespace.VersionRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.AgentRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AgentRequestBuilder(Dictionary<string, object> pathParameters, global::Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Api.Agent.AgentRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AgentRequestBuilder(string rawUrl, global::Microsoft.Kiota.Abstractions.IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/api/agent", rawUrl) {
        }
    }
}
