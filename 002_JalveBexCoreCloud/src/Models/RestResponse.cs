using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // Generic reply wrapper: Content holds untyped JSON whose shape depends on the call, while the
    // error fields and Total sit beside it.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class RestResponse : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
#nullable enable
        /// <summary>The content property</summary>
        public UntypedNode? Content { get; set; }
#nullable restore
#nullable enable
        /// <summary>The description property</summary>
        public string? Description { get; set; }
#nullable restore
#nullable enable
        /// <summary>The errorCode property</summary>
        public int? ErrorCode { get; set; }
#nullable restore
        /// <summary>The errorResponse property</summary>
        public ErrorResponse? ErrorResponse { get; set; }
#nullable enable
        /// <summary>The total property</summary>
        public long? Total { get; set; }
#nullable restore
        /// <summary>
        /// Instantiates a new <see cref="RestResponse"/> and sets the default values.
        /// </summary>
        public RestResponse() {
            // Starts empty so unknown reply fields always have a place to land and can be written
            // back.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        /// <returns>A <see cref="RestResponse"/></returns>
        public static RestResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            // There is only this one type, so the node's content never changes what gets created.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new RestResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Content is read as an UntypedNode, so any JSON value (object, array, string or
            // number) is kept as is and the caller turns it into a concrete type.
            return new Dictionary<string, Action<IParseNode>> {
                {"content", n => { Content = n.GetObjectValue<UntypedNode>(UntypedNode.CreateFromDiscriminatorValue); } },
                {"description", n => { Description = n.GetStringValue(); } },
                {"errorCode", n => { ErrorCode = n.GetIntValue(); } },
                {"errorResponse", n => { ErrorResponse = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.ErrorResponse>(global::JalveBex.Core.Cloud.Models.ErrorResponse.CreateFromDiscriminatorValue); } },
                {"total", n => { Total = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Null properties are passed through to the writer like any other; whether they come
            // out as JSON null or are left out is up to the writer.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteObjectValue<UntypedNode>("content", Content);
            writer.WriteStringValue("description", Description);
            writer.WriteIntValue("errorCode", ErrorCode);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.ErrorResponse>("errorResponse", ErrorResponse);
            writer.WriteLongValue("total", Total);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
