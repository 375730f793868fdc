using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace JalveBex.Core.Cloud.Models {
    // Snapshot of a job or task: its stage, a progress summary and its most frequent error codes.
    // Type records what kind of object the state belongs to.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class TaskStateDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Most frequent error codes</summary>
        public List<global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO>? ErrorCodes { get; set; }
        /// <summary>Stage of the Job or Task at the time of getting this state</summary>
        public global::JalveBex.Core.Cloud.Models.TaskStage? Stage { get; set; }
        /// <summary>Summary of progress</summary>
        public global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO? Summary { get; set; }
        /// <summary>Type of the object that the state refers to</summary>
        public global::JalveBex.Core.Cloud.Models.TaskStateType? Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskStateDTO"/> and sets the default values.
        /// </summary>
        public TaskStateDTO() {
            // Created empty so that unknown keys found in the payload can be stored and later
            // written back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of <see cref="global::JalveBex.Core.Cloud.Models.TaskStateDTO"/> and sets the default values.
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskStateDTO"/></returns>
        public static global::JalveBex.Core.Cloud.Models.TaskStateDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Only checks for null; no discriminator is read.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskStateDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // The two enums are read by their wire names, while the nested summary and error-code
            // entries are built by their own factories.
            return new Dictionary<string, Action<IParseNode>> {
                {"errorCodes", n => { ErrorCodes = n.GetCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO>(global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"stage", n => { Stage = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.TaskStage>(); } },
                {"summary", n => { Summary = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO>(global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO.CreateFromDiscriminatorValue); } },
                {"type", n => { Type = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.TaskStateType>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Null checking happens before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO>("errorCodes", ErrorCodes);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.TaskStage>("stage", Stage);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskStateSummaryDTO>("summary", Summary);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.TaskStateType>("type", Type);
            // Keys this model does not know come after the known fields, so they survive a
            // read-then-write round trip.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
