using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // Reads and writes one protected item as JSON, including its folder, newest version and
    // parent; JSON fields with no matching property are kept in AdditionalData so they survive a
    // read and write back.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class ProtectedObjectWithDirectoryDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The deleted property</summary>
        public bool? Deleted { get; set; }
        /// <summary>The directory property</summary>
        public string Directory { get; set; }
        /// <summary>The displayName property</summary>
        public string DisplayName { get; set; }
        /// <summary>The externalSourceId property</summary>
        public string ExternalSourceId { get; set; }
        /// <summary>The guid property</summary>
        public string Guid { get; set; }
        /// <summary>The lastVersion property</summary>
        public LastVersionDTO LastVersion { get; set; }
        /// <summary>The name property</summary>
        public string Name { get; set; }
        /// <summary>The newExternalSourceId property</summary>
        public string NewExternalSourceId { get; set; }
        /// <summary>The parent property</summary>
        public GuidAndNameDTO Parent { get; set; }
        /// <summary>The type property</summary>
        public ProtectedObjectType? Type { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="ProtectedObjectWithDirectoryDTO"/> and sets the default values.
        /// </summary>
        public ProtectedObjectWithDirectoryDTO() {
            // AdditionalData starts empty rather than null, so Serialize can always pass it to
            // WriteAdditionalData even when nothing was parsed.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="ProtectedObjectWithDirectoryDTO"/></returns>
        public static ProtectedObjectWithDirectoryDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node itself is never read; the model has no subtypes, so every call returns a
            // plain instance, but a null node still throws.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new ProtectedObjectWithDirectoryDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Keys must match the JSON field names exactly, case included; a field whose name is
            // not listed here is not set on a property and goes to AdditionalData instead.
            return new Dictionary<string, Action<IParseNode>> {
                {"deleted", n => { Deleted = n.GetBoolValue(); } },
                {"directory", n => { Directory = n.GetStringValue(); } },
                {"displayName", n => { DisplayName = n.GetStringValue(); } },
                {"externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                {"guid", n => { Guid = n.GetStringValue(); } },
                {"lastVersion", n => { LastVersion = n.GetObjectValue<LastVersionDTO>(LastVersionDTO.CreateFromDiscriminatorValue); } },
                {"name", n => { Name = n.GetStringValue(); } },
                {"newExternalSourceId", n => { NewExternalSourceId = n.GetStringValue(); } },
                {"parent", n => { Parent = n.GetObjectValue<GuidAndNameDTO>(GuidAndNameDTO.CreateFromDiscriminatorValue); } },
                {"type", n => { Type = n.GetEnumValue<ProtectedObjectType>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Fields are written in a fixed order, and unknown fields are written last, after
            // every known property.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteBoolValue("deleted", Deleted);
            writer.WriteStringValue("directory", Directory);
            writer.WriteStringValue("displayName", DisplayName);
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteStringValue("guid", Guid);
            writer.WriteObjectValue<LastVersionDTO>("lastVersion", LastVersion);
            writer.WriteStringValue("name", Name);
            writer.WriteStringValue("newExternalSourceId", NewExternalSourceId);
            writer.WriteObjectValue<GuidAndNameDTO>("parent", Parent);
            writer.WriteEnumValue<ProtectedObjectType>("type", Type);
            // Written after the known fields, so an extra entry that reuses a known name such as
            // "guid" would produce that key twice in the output.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
