using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Information about an MSP Client or Protected Resource. Provides access to site management and hierarchical structure.
    /// </summary>
    #pragma warning disable CS1591
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class Site : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData
        {
            // Keeps properties outside the four known ones, so a read-then-write round trip does
            // not drop fields the service added.
            get;set;
        }
#nullable enable
        /// <summary>
        /// External source identifier used for mapping sites to external systems (e.g., directory service group ID)
        /// </summary>
        public string? ExternalSourceId
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>
        /// GUID of the parent group this site belongs to
        /// </summary>
        public string? GroupGuid
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>
        /// Globally unique identifier (GUID) of the site
        /// </summary>
        public string? Guid
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>
        /// Display name of the site
        /// </summary>
        public string? Name
        {
            get;set;
        }
#nullable restore
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.Site"/> and sets the default values.
        /// </summary>
#pragma warning disable CS8618
        public Site()
        {
            // Always starts empty rather than null; WriteAdditionalData in Serialize relies on
            // this.
            AdditionalData = new Dictionary<string, object>();
        }
#pragma warning restore CS8618
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.Site"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
#nullable enable
        public static global::JalveBex.Core.Cloud.Models.Site CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Only checks the node for null; every call returns a plain Site, since no
            // discriminator is read.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.Site();
        }
#nullable restore
#nullable enable
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // One entry per JSON property; the reader calls the matching setter, and a property
            // with no key here is kept in AdditionalData.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                { "groupGuid", n => { GroupGuid = n.GetStringValue(); } },
                { "guid", n => { Guid = n.GetStringValue(); } },
                { "name", n => { Name = n.GetStringValue(); } },
            };
        }
#nullable restore
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            // A null writer is rejected before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // The order of these writes sets the order of the properties in the output, and each
            // key must match the one read in GetFieldDeserializers.
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteStringValue("groupGuid", GroupGuid);
            writer.WriteStringValue("guid", Guid);
            writer.WriteStringValue("name", Name);
            // Unknown properties kept from reading are written after the known ones.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
