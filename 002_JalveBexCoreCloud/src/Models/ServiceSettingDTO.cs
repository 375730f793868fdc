using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
namespace JalveBex.Core.Cloud.Models {
    // Settings chosen for one configured service: a user filter, credentials, entity imports and
    // its own Guid.
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public class ServiceSettingDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
#nullable enable
        /// <summary>The configFilterUser property</summary>
        public ServiceConfigFilterUser? ConfigFilterUser { get; set; }
#nullable restore
#nullable enable
        /// <summary>The credentialsList property</summary>
        public List<CloudCredentialDTO>? CredentialsList { get; set; }
#nullable restore
#nullable enable
        /// <summary>The entityImportList property</summary>
        public List<CloudEntityImportDTO>? EntityImportList { get; set; }
#nullable restore
        /// <summary>The guid property</summary>
        public string Guid { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="ServiceSettingDTO"/> and sets the default values.
        /// </summary>
        public ServiceSettingDTO() {
            // Lists and the user filter stay null until they are read; only AdditionalData is
            // created here.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="ServiceSettingDTO"/></returns>
        public static ServiceSettingDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            // The node is checked for null; it has no effect on the type created.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new ServiceSettingDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // A missing credentialsList or entityImportList leaves the property null, while an
            // empty array gives an empty list.
            return new Dictionary<string, Action<IParseNode>> {
                {"configFilterUser", n => { ConfigFilterUser = n.GetObjectValue<ServiceConfigFilterUser>(ServiceConfigFilterUser.CreateFromDiscriminatorValue); } },
                {"credentialsList", n => { CredentialsList = n.GetCollectionOfObjectValues<CloudCredentialDTO>(CloudCredentialDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"entityImportList", n => { EntityImportList = n.GetCollectionOfObjectValues<CloudEntityImportDTO>(CloudEntityImportDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                {"guid", n => { Guid = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // Null lists and a null filter are handed to the writer unchanged; how they appear in
            // the output is up to the writer.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteObjectValue<ServiceConfigFilterUser>("configFilterUser", ConfigFilterUser);
            writer.WriteCollectionOfObjectValues<CloudCredentialDTO>("credentialsList", CredentialsList);
            writer.WriteCollectionOfObjectValues<CloudEntityImportDTO>("entityImportList", EntityImportList);
            writer.WriteStringValue("guid", Guid);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS1591
