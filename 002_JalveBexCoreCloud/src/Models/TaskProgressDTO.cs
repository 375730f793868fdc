using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace JalveBex.Core.Cloud.Models {
    // Progress counters of a task. Each counter is a nullable long, so a counter the service did
    // not send is told apart from a count of zero.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class TaskProgressDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>Total number of directories</summary>
        public long? TotalDirectories { get; set; }
        /// <summary>Total number of failed objects</summary>
        public long? TotalFailedObjects { get; set; }
        /// <summary>Total number of files/objects</summary>
        public long? TotalObjects { get; set; }
        /// <summary>Total number of processed directories</summary>
        public long? TotalProcessedDirectories { get; set; }
        /// <summary>Total size of files/objects in bytes</summary>
        public long? TotalSize { get; set; }
        /// <summary>Total number of skipped files/objects</summary>
        public long? TotalSkippedObjects { get; set; }
        /// <summary>Total size of skipped files/objects in bytes</summary>
        public long? TotalSkippedSizes { get; set; }
        /// <summary>Total number of successful files/objects</summary>
        public long? TotalSuccessfulObjects { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskProgressDTO"/> and sets the default values.
        /// </summary>
        public TaskProgressDTO() {
            // Kept non-null so that unknown counters from the payload have a place to go and can
            // be written back out.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of <see cref="global::JalveBex.Core.Cloud.Models.TaskProgressDTO"/> and sets the default values.
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskProgressDTO"/></returns>
        public static global::JalveBex.Core.Cloud.Models.TaskProgressDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Only rejects null; the node itself is never read.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskProgressDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Each key maps one camelCase counter to its property. A key added by the service but
            // not listed here is kept in AdditionalData instead of being lost.
            return new Dictionary<string, Action<IParseNode>> {
                {"totalDirectories", n => { TotalDirectories = n.GetLongValue(); } },
                {"totalFailedObjects", n => { TotalFailedObjects = n.GetLongValue(); } },
                {"totalObjects", n => { TotalObjects = n.GetLongValue(); } },
                {"totalProcessedDirectories", n => { TotalProcessedDirectories = n.GetLongValue(); } },
                {"totalSize", n => { TotalSize = n.GetLongValue(); } },
                {"totalSkippedObjects", n => { TotalSkippedObjects = n.GetLongValue(); } },
                {"totalSkippedSizes", n => { TotalSkippedSizes = n.GetLongValue(); } },
                {"totalSuccessfulObjects", n => { TotalSuccessfulObjects = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Counters are written in the same order as the deserializer table, which keeps the
            // two lists easy to compare when adding a field.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteLongValue("totalDirectories", TotalDirectories);
            writer.WriteLongValue("totalFailedObjects", TotalFailedObjects);
            writer.WriteLongValue("totalObjects", TotalObjects);
            writer.WriteLongValue("totalProcessedDirectories", TotalProcessedDirectories);
            writer.WriteLongValue("totalSize", TotalSize);
            writer.WriteLongValue("totalSkippedObjects", TotalSkippedObjects);
            writer.WriteLongValue("totalSkippedSizes", TotalSkippedSizes);
            writer.WriteLongValue("totalSuccessfulObjects", TotalSuccessfulObjects);
            // Unknown counters kept from deserialization are echoed after the known ones.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
