using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // User filter for a service: three lists of strings, for country, office location and usage
    // location.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class ServiceConfigFilterUser : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The country property</summary>
        public List<string> Country { get; set; }
        /// <summary>The officeLocation property</summary>
        public List<string> OfficeLocation { get; set; }
        /// <summary>The usageLocation property</summary>
        public List<string> UsageLocation { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="ServiceConfigFilterUser"/> and sets the default values.
        /// </summary>
        public ServiceConfigFilterUser() {
            // Only AdditionalData is set up here; the three lists stay null until their JSON
            // fields are read.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="ServiceConfigFilterUser"/></returns>
        public static ServiceConfigFilterUser CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The parse node is checked for null but its content is not used.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new ServiceConfigFilterUser();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // An empty JSON array gives an empty list, while an absent or null field leaves the
            // list null, so code reading these lists must handle both cases.
            return new Dictionary<string, Action<IParseNode>> {
                {"country", n => { Country = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                {"officeLocation", n => { OfficeLocation = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                {"usageLocation", n => { UsageLocation = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            // Each list is written as a plain JSON array of strings, in the same order it holds.
            writer.WriteCollectionOfPrimitiveValues<string>("country", Country);
            writer.WriteCollectionOfPrimitiveValues<string>("officeLocation", OfficeLocation);
            writer.WriteCollectionOfPrimitiveValues<string>("usageLocation", UsageLocation);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
