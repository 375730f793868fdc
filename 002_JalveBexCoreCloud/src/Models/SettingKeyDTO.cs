using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    #pragma warning disable CS1591
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class SettingKeyDTO : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData
        {
            // Holds every JSON property the service sends that has no entry in
            // GetFieldDeserializers, so it can be echoed back unchanged when this model is written
            // out again.
            get;set;
        }
#nullable enable
        /// <summary>The name property</summary>
        public string? Name
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.SettingKeyDTO"/> and sets the default values.
        /// </summary>
#nullable restore
#pragma warning disable CS8618
        public SettingKeyDTO()
        {
            // Starts as an empty dictionary so Serialize can always pass it to
            // WriteAdditionalData; replacing it with null would break that call.
            AdditionalData = new Dictionary<string, object>();
        }
#pragma warning restore CS8618
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.SettingKeyDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
#nullable enable
        public static global::JalveBex.Core.Cloud.Models.SettingKeyDTO CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Throws on a null node, and the node is otherwise unused because this model has no
            // subtypes to choose between.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.SettingKeyDTO();
        }
#nullable restore
#nullable enable
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Keys must match the service's JSON property names exactly; a renamed key is no
            // longer read here and lands in AdditionalData instead.
            return new Dictionary<string, Action<IParseNode>>
            {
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
            // Throws on a null writer before anything is written, so no partial output is
            // produced.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("name", Name);
            // Written last, after the known fields, so unknown properties kept from reading go
            // back out with the same object.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
