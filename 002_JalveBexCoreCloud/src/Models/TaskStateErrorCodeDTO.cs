using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace JalveBex.Core.Cloud.Models {
    // One entry of the most-frequent-errors list: a code, the number of items that hit it, and an
    // optional message.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class TaskStateErrorCodeDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Error or Warning code</summary>
        public int? Code { get; set; }
        /// <summary>Count of item of said error or warning code</summary>
        public long? Count { get; set; }
        /// <summary>An optional message that explains the error or warning code</summary>
        public string? Message { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO"/> and sets the default values.
        /// </summary>
        public TaskStateErrorCodeDTO() {
            // Non-null from construction so that extra keys from the payload can be kept.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of <see cref="global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO"/> and sets the default values.
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO"/></returns>
        public static global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Only checks for null; the result is always a plain TaskStateErrorCodeDTO.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskStateErrorCodeDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Code is read as an int and Count as a long, so the two may not be swapped without
            // changing the wire types they accept.
            return new Dictionary<string, Action<IParseNode>> {
                {"code", n => { Code = n.GetIntValue(); } },
                {"count", n => { Count = n.GetLongValue(); } },
                {"message", n => { Message = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Null is rejected before any output is produced.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteIntValue("code", Code);
            writer.WriteLongValue("count", Count);
            writer.WriteStringValue("message", Message);
            // Any unknown keys are written last.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
