using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class Status : IAdditionalDataHolder, IParsable {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The finished property</summary>
        public bool? Finished { get; set; }
        /// <summary>The success property</summary>
        public bool? Success { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.Status"/> and sets the default values.
        /// </summary>
        public Status() {
            // Starts empty rather than null, which Serialize relies on when it writes the unknown
            // properties.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.Status"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.Status CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Only null-checks the node; no discriminator is read, so this always returns a plain
            // Status.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.Status();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Finished and Success stay null when the message leaves them out, which tells an
            // absent flag apart from false.
            return new Dictionary<string, Action<IParseNode>> {
                { "finished", n => { Finished = n.GetBoolValue(); } },
                { "success", n => { Success = n.GetBoolValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Throws on a null writer before writing either flag.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteBoolValue("finished", Finished);
            writer.WriteBoolValue("success", Success);
            // Any other properties from the message are written after the two flags.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
