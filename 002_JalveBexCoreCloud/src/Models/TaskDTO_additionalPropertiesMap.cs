using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    #pragma warning disable CS1591
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class TaskDTO_additionalPropertiesMap : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData
        {
            // Holds every property in this map, because this type has no fields of its own to read
            // into.
            get;set;
        }
#nullable enable
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap"/> and sets the default values.
        /// </summary>
#nullable restore
        public TaskDTO_additionalPropertiesMap()
        {
            // Always starts empty rather than null; Serialize relies on this.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
#nullable enable
        public static global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Only null-checks the node; every call returns an empty map.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap();
        }
#nullable restore
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // An empty map on purpose, so every incoming property falls through to AdditionalData,
            // with its value stored as the parser produces it.
            return new Dictionary<string, Action<IParseNode>>
            {
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // The whole content of this object is the AdditionalData dictionary, so whatever was
            // read comes back out unchanged.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
