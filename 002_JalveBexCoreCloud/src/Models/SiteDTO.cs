using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    #pragma warning disable CS1591
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class SiteDTO : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Level of access granted</summary>
#nullable enable
        public string? AccessLevel
        {
            get;set;
        }
#nullable restore
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData
        {
            // Keeps any property outside the ten known ones, so fields the service adds later
            // survive a read and a write.
            get;set;
        }
#nullable enable
        /// <summary>Display name of the site</summary>
        public string? DisplayName
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>External ID shared between the group and site</summary>
        public string? ExternalSourceId
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>External source ID of the parent MSP Client</summary>
        public string? GroupExternalSourceId
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>Globally unique identifier of the site</summary>
        public string? Guid
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>Display name of the site</summary>
        public string? Name
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>External source ID of the parent protected resource</summary>
        public string? ParentExternalSourceId
        {
            get;set;
        }
#nullable restore
        /// <summary>Type of site</summary>
        public SiteType? SiteType
        {
            // Stays null when the message has no siteType.
            get;set;
        }
        /// <summary>True if the group is associated with a Microsoft Teams group</summary>
        public bool? TeamsGroup
        {
            get;set;
        }
#nullable enable
        /// <summary>URL to the website if applicable</summary>
        public string? WebUrl
        {
            get;set;
        }
#nullable restore
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.SiteDTO"/> and sets the default values.
        /// </summary>
#nullable enable
        public SiteDTO()
        {
            // Always starts empty so Serialize never passes null to WriteAdditionalData.
            AdditionalData = new Dictionary<string, object>();
        }
#nullable restore
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.SiteDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.SiteDTO CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // The node is only null-checked; this model has no subtypes, so a new SiteDTO is
            // always returned.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.SiteDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
#nullable enable
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Keys are the service's JSON names; a renamed or removed entry sends that property
            // into AdditionalData instead of its field.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "accessLevel", n => { AccessLevel = n.GetStringValue(); } },
                { "displayName", n => { DisplayName = n.GetStringValue(); } },
                { "externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                { "groupExternalSourceId", n => { GroupExternalSourceId = n.GetStringValue(); } },
                { "guid", n => { Guid = n.GetStringValue(); } },
                { "name", n => { Name = n.GetStringValue(); } },
                { "parentExternalSourceId", n => { ParentExternalSourceId = n.GetStringValue(); } },
                { "siteType", n => { SiteType = n.GetEnumValue<SiteType>(); } },
                { "teamsGroup", n => { TeamsGroup = n.GetBoolValue(); } },
                { "webUrl", n => { WebUrl = n.GetStringValue(); } },
            };
        }
#nullable restore
#nullable enable
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            // Throws on a null writer before any output is produced.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("accessLevel", AccessLevel);
            writer.WriteStringValue("displayName", DisplayName);
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteStringValue("groupExternalSourceId", GroupExternalSourceId);
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("name", Name);
            writer.WriteStringValue("parentExternalSourceId", ParentExternalSourceId);
            // Written with the enum writer so it goes out in the same form GetFieldDeserializers
            // reads back.
            writer.WriteEnumValue<SiteType>("siteType", SiteType);
            writer.WriteBoolValue("teamsGroup", TeamsGroup);
            writer.WriteStringValue("webUrl", WebUrl);
            // Unknown properties captured while reading are written after the known fields,
            // keeping the round trip whole.
            writer.WriteAdditionalData(AdditionalData);
        }
#nullable restore
    }
}
