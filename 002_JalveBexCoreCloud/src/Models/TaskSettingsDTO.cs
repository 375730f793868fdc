/*
 * Converts task settings between a serialized payload and a typed object using Microsoft Kiota.
 * GetFieldDeserializers maps each JSON key to a setter that the parse node calls while reading the
 * payload. Serialize writes the same keys back to a writer. AdditionalData is the one collection
 * that both directions share. A key that is renamed in only one of the two methods will stop that
 * property from round-tripping.
 */
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Collections.Generic;
using System;
namespace JalveBex.Core.Cloud.Models {
    // The class is partial, so members can be added in another file without touching these
    // generated members.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class TaskSettingsDTO : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>BackupStorage.features.id value</summary>
        public string? FeatureContainerGuid { get; set; }
        /// <summary>Group type</summary>
        public global::JalveBex.Core.Cloud.Models.Group? Group { get; set; }
        /// <summary>Task optional properties</summary>
        public List<global::JalveBex.Core.Cloud.Models.OptionalPropertyDTO>? OptionalProperties { get; set; }
        /// <summary>Organization object type that contains user objects</summary>
        public global::JalveBex.Core.Cloud.Models.OrganizationDTO? Organization { get; set; }
        /// <summary>Task policy settings</summary>
        public List<global::JalveBex.Core.Cloud.Models.SettingKeyDTO>? Policy { get; set; }
        /// <summary>The entityType property</summary>
        public global::JalveBex.Core.Cloud.Models.ProtectedEntityType? ProtectedEntityType { get; set; }
        /// <summary>Service configurations</summary>
        public global::JalveBex.Core.Cloud.Models.ServiceConfigDTO? ServiceConfig { get; set; }
        /// <summary>Service Feature setting</summary>
        public global::JalveBex.Core.Cloud.Models.ServiceFeatureDTO? ServiceFeature { get; set; }
        /// <summary>Site type</summary>
        public global::JalveBex.Core.Cloud.Models.Site? Site { get; set; }
        /// <summary>Group type</summary>
        public global::JalveBex.Core.Cloud.Models.Group? Teams { get; set; }
        /// <summary>User entity type</summary>
        public global::JalveBex.Core.Cloud.Models.User? User { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskSettingsDTO"/> and sets the default values.
        /// </summary>
        public TaskSettingsDTO() {
            // AdditionalData starts as an empty dictionary rather than null. This gives Kiota
            // somewhere to store keys that the field map does not list, and lets
            // WriteAdditionalData at the end of Serialize iterate it without a null check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of <see cref="global::JalveBex.Core.Cloud.Models.TaskSettingsDTO"/> and sets the default values.
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskSettingsDTO"/></returns>
        public static global::JalveBex.Core.Cloud.Models.TaskSettingsDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // Only the null check uses parseNode. No discriminator value is read, so every payload
            // becomes a plain TaskSettingsDTO, whatever fields it contains.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            // The new instance is returned with all properties unset; they are filled only as the
            // parse node invokes the setters from GetFieldDeserializers.
            return new global::JalveBex.Core.Cloud.Models.TaskSettingsDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // A new dictionary is built on every call, and its keys must match the JSON property
            // names exactly. For example, a payload of {"teams": {...}} runs
            // Group.CreateFromDiscriminatorValue and stores the result in Teams, leaving Group
            // untouched. Collection entries pass through AsList, so a missing or null array leaves
            // the list property null rather than empty.
            return new Dictionary<string, Action<IParseNode>> {
                {"featureContainerGuid", n => { FeatureContainerGuid = n.GetStringValue(); } },
                {"group", n => { Group = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.Group>(global::JalveBex.Core.Cloud.Models.Group.CreateFromDiscriminatorValue); } },
                {"optionalProperties", n => { OptionalProperties = n.GetCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.OptionalPropertyDTO>(global::JalveBex.Core.Cloud.Models.OptionalPropertyDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"organization", n => { Organization = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.OrganizationDTO>(global::JalveBex.Core.Cloud.Models.OrganizationDTO.CreateFromDiscriminatorValue); } },
                {"policy", n => { Policy = n.GetCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.SettingKeyDTO>(global::JalveBex.Core.Cloud.Models.SettingKeyDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"protectedEntityType", n => { ProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>(); } },
                {"serviceConfig", n => { ServiceConfig = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.ServiceConfigDTO>(global::JalveBex.Core.Cloud.Models.ServiceConfigDTO.CreateFromDiscriminatorValue); } },
                {"serviceFeature", n => { ServiceFeature = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.ServiceFeatureDTO>(global::JalveBex.Core.Cloud.Models.ServiceFeatureDTO.CreateFromDiscriminatorValue); } },
                {"site", n => { Site = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.Site>(global::JalveBex.Core.Cloud.Models.Site.CreateFromDiscriminatorValue); } },
                {"teams", n => { Teams = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.Group>(global::JalveBex.Core.Cloud.Models.Group.CreateFromDiscriminatorValue); } },
                {"user", n => { User = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.User>(global::JalveBex.Core.Cloud.Models.User.CreateFromDiscriminatorValue); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // The writer is checked before any key is written, so a null writer fails without
            // producing partial output.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("featureContainerGuid", FeatureContainerGuid);
            // Group and Teams share the Group type and differ only by their JSON key, "group"
            // versus "teams"; swapping the keys would exchange the two values on the wire.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.Group>("group", Group);
            // OptionalProperties and Policy are lists of nested objects. Each element is
            // serialized through its own Serialize method, in list order.
            writer.WriteCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.OptionalPropertyDTO>("optionalProperties", OptionalProperties);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.OrganizationDTO>("organization", Organization);
            writer.WriteCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.SettingKeyDTO>("policy", Policy);
            // The enum goes through WriteEnumValue, keeping it consistent with GetEnumValue on the
            // read side instead of being written as a raw number.
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ProtectedEntityType>("protectedEntityType", ProtectedEntityType);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.ServiceConfigDTO>("serviceConfig", ServiceConfig);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.ServiceFeatureDTO>("serviceFeature", ServiceFeature);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.Site>("site", Site);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.Group>("teams", Teams);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.User>("user", User);
            // Additional data is written last, after every known key. Keys that were kept from an
            // earlier deserialization are therefore sent back out alongside the typed properties.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
