#pragma warning disable CS0618
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using JalveBex.Core.Cloud.Models;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// Represents the request body for creating a new task.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    #pragma warning disable CS1591
    public partial class CreateTaskRequest : IAdditionalDataHolder, IParsable
    #pragma warning restore CS1591
    {
        /// <summary>
        /// Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// The backupDeletedItemsFolder property
        /// </summary>
        public bool? BackupDeletedItemsFolder { get; set; }
        /// <summary>
        /// The clientId property
        /// </summary>
        public string? ClientId { get; set; }
        /// <summary>
        /// The clientSecret property
        /// </summary>
        public string? ClientSecret { get; set; }
        /// <summary>
        /// The container property
        /// </summary>
        public string? Container { get; set; }
        /// <summary>
        /// The deleted property
        /// </summary>
        public bool? Deleted { get; set; }
        /// <summary>
        /// The destinationEmail property
        /// </summary>
        public string? DestinationEmail { get; set; }
        /// <summary>
        /// The destinationExternalSourceId property
        /// </summary>
        public string? DestinationExternalSourceId { get; set; }
        /// <summary>
        /// The endpointUrl property
        /// </summary>
        public string? EndpointUrl { get; set; }
        /// <summary>
        /// The externalSourceId property
        /// </summary>
        public string? ExternalSourceId { get; set; }
        /// <summary>
        /// The feature property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.ServiceFeature? Feature { get; set; }
        /// <summary>
        /// The filterUser property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.ServiceConfigFilterUser? FilterUser { get; set; }
        /// <summary>
        /// The forceFullBackup property
        /// </summary>
        public bool? ForceFullBackup { get; set; }
        /// <summary>
        /// The groupGuid property
        /// </summary>
        public string? GroupGuid { get; set; }
        /// <summary>
        /// The groupId property
        /// </summary>
        public string? GroupId { get; set; }
        /// <summary>
        /// The groupName property
        /// </summary>
        public string? GroupName { get; set; }
        /// <summary>
        /// The importSitesAndGroups property
        /// </summary>
        public bool? ImportSitesAndGroups { get; set; }
        /// <summary>
        /// The importUsers property
        /// </summary>
        public bool? ImportUsers { get; set; }
        /// <summary>
        /// The includeInRestore property
        /// </summary>
        public List<string>? IncludeInRestore { get; set; }
        /// <summary>
        /// The minFreeSpaceForExport property
        /// </summary>
        public int? MinFreeSpaceForExport { get; set; }
        /// <summary>
        /// The objectsTimeRange property
        /// </summary>
        public int? ObjectsTimeRange { get; set; }
        /// <summary>
        /// The overwrite property
        /// </summary>
        public bool? Overwrite { get; set; }
        /// <summary>
        /// The path property
        /// </summary>
        public string? Path { get; set; }
        /// <summary>
        /// The pathStyleAccess property
        /// </summary>
        public bool? PathStyleAccess { get; set; }
        /// <summary>
        /// The pointInTime property
        /// </summary>
        public long? PointInTime { get; set; }
        /// <summary>
        /// The pstMode property
        /// </summary>
        public bool? PstMode { get; set; }
        /// <summary>
        /// The region property
        /// </summary>
        public string? Region { get; set; }
        /// <summary>
        /// The restoreType property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.RestoreType? RestoreType { get; set; }
        /// <summary>
        /// The retentionKeepLastN property
        /// </summary>
        public int? RetentionKeepLastN { get; set; }
        /// <summary>
        /// The retentionKeepNewerThan property
        /// </summary>
        public long? RetentionKeepNewerThan { get; set; }
        /// <summary>
        /// The sbrTaskGuid property
        /// </summary>
        public string? SbrTaskGuid { get; set; }
        /// <summary>
        /// The siteGuid property
        /// </summary>
        public string? SiteGuid { get; set; }
        /// <summary>
        /// The siteId property
        /// </summary>
        public string? SiteId { get; set; }
        /// <summary>
        /// The siteName property
        /// </summary>
        public string? SiteName { get; set; }
        /// <summary>
        /// The spConfigGuid property
        /// </summary>
        public string? SpConfigGuid { get; set; }
        /// <summary>
        /// The stagingPath property
        /// </summary>
        public string? StagingPath { get; set; }
        /// <summary>
        /// The taskOptions property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.TaskOptionsDTO? TaskOptions { get; set; }
        /// <summary>
        /// The taskSubType property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.TaskSubType? TaskSubType { get; set; }
        /// <summary>
        /// The taskType property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.TaskType? TaskType { get; set; }
        /// <summary>
        /// The tenantId property
        /// </summary>
        public string? TenantId { get; set; }
        /// <summary>
        /// The userEmail property
        /// </summary>
        public string? UserEmail { get; set; }
        /// <summary>
        /// The userGuid property
        /// </summary>
        public string? UserGuid { get; set; }
        /// <summary>
        /// The userId property
        /// </summary>
        public string? UserId { get; set; }
        /// <summary>
        /// The vpProtectedEntityType property
        /// </summary>
        public global::JalveBex.Core.Cloud.Models.VPProtectedEntityType? VpProtectedEntityType { get; set; }
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.CreateTaskRequest"/> and sets the default values.
        /// </summary>
        public CreateTaskRequest() {
            // Every other property stays null until it is set or read, so a request carries only
            // the fields the caller fills in, subject to how the writer treats nulls.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.CreateTaskRequest"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static global::JalveBex.Core.Cloud.Models.CreateTaskRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            // A null parse node throws; a plain CreateTaskRequest is always returned otherwise,
            // whatever the task type.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.CreateTaskRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // One flat map serves every task type, so fields for backup, restore and import can
            // sit side by side; nothing here checks that they fit together. Keys must match the
            // wire names exactly, or their values land in AdditionalData.
            return new Dictionary<string, Action<IParseNode>> {
                {"backupDeletedItemsFolder", n => { BackupDeletedItemsFolder = n.GetBoolValue(); } },
                {"clientId", n => { ClientId = n.GetStringValue(); } },
                {"clientSecret", n => { ClientSecret = n.GetStringValue(); } },
                {"container", n => { Container = n.GetStringValue(); } },
                {"deleted", n => { Deleted = n.GetBoolValue(); } },
                {"destinationEmail", n => { DestinationEmail = n.GetStringValue(); } },
                {"destinationExternalSourceId", n => { DestinationExternalSourceId = n.GetStringValue(); } },
                {"endpointUrl", n => { EndpointUrl = n.GetStringValue(); } },
                {"externalSourceId", n => { ExternalSourceId = n.GetStringValue(); } },
                {"feature", n => { Feature = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.ServiceFeature>(); } },
                {"filterUser", n => { FilterUser = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.ServiceConfigFilterUser>(global::JalveBex.Core.Cloud.Models.ServiceConfigFilterUser.CreateFromDiscriminatorValue); } },
                {"forceFullBackup", n => { ForceFullBackup = n.GetBoolValue(); } },
                {"groupGuid", n => { GroupGuid = n.GetStringValue(); } },
                {"groupId", n => { GroupId = n.GetStringValue(); } },
                {"groupName", n => { GroupName = n.GetStringValue(); } },
                {"importSitesAndGroups", n => { ImportSitesAndGroups = n.GetBoolValue(); } },
                {"importUsers", n => { ImportUsers = n.GetBoolValue(); } },
                {"includeInRestore", n => { IncludeInRestore = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                {"minFreeSpaceForExport", n => { MinFreeSpaceForExport = n.GetIntValue(); } },
                {"objectsTimeRange", n => { ObjectsTimeRange = n.GetIntValue(); } },
                {"overwrite", n => { Overwrite = n.GetBoolValue(); } },
                {"path", n => { Path = n.GetStringValue(); } },
                {"pathStyleAccess", n => { PathStyleAccess = n.GetBoolValue(); } },
                {"pointInTime", n => { PointInTime = n.GetLongValue(); } },
                {"pstMode", n => { PstMode = n.GetBoolValue(); } },
                {"region", n => { Region = n.GetStringValue(); } },
                {"restoreType", n => { RestoreType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.RestoreType>(); } },
                {"retentionKeepLastN", n => { RetentionKeepLastN = n.GetIntValue(); } },
                {"retentionKeepNewerThan", n => { RetentionKeepNewerThan = n.GetLongValue(); } },
                {"sbrTaskGuid", n => { SbrTaskGuid = n.GetStringValue(); } },
                {"siteGuid", n => { SiteGuid = n.GetStringValue(); } },
                {"siteId", n => { SiteId = n.GetStringValue(); } },
                {"siteName", n => { SiteName = n.GetStringValue(); } },
                {"spConfigGuid", n => { SpConfigGuid = n.GetStringValue(); } },
                {"stagingPath", n => { StagingPath = n.GetStringValue(); } },
                {"taskOptions", n => { TaskOptions = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskOptionsDTO>(global::JalveBex.Core.Cloud.Models.TaskOptionsDTO.CreateFromDiscriminatorValue); } },
                {"taskSubType", n => { TaskSubType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.TaskSubType>(); } },
                {"taskType", n => { TaskType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.TaskType>(); } },
                {"tenantId", n => { TenantId = n.GetStringValue(); } },
                {"userEmail", n => { UserEmail = n.GetStringValue(); } },
                {"userGuid", n => { UserGuid = n.GetStringValue(); } },
                {"userId", n => { UserId = n.GetStringValue(); } },
                {"vpProtectedEntityType", n => { VpProtectedEntityType = n.GetEnumValue<global::JalveBex.Core.Cloud.Models.VPProtectedEntityType>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            // A null writer throws before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteBoolValue("backupDeletedItemsFolder", BackupDeletedItemsFolder);
            writer.WriteStringValue("clientId", ClientId);
            // The client secret is written as plain text into the payload, along with every other
            // string field.
            writer.WriteStringValue("clientSecret", ClientSecret);
            writer.WriteStringValue("container", Container);
            writer.WriteBoolValue("deleted", Deleted);
            writer.WriteStringValue("destinationEmail", DestinationEmail);
            writer.WriteStringValue("destinationExternalSourceId", DestinationExternalSourceId);
            writer.WriteStringValue("endpointUrl", EndpointUrl);
            writer.WriteStringValue("externalSourceId", ExternalSourceId);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.ServiceFeature>("feature", Feature);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.ServiceConfigFilterUser>("filterUser", FilterUser);
            writer.WriteBoolValue("forceFullBackup", ForceFullBackup);
            writer.WriteStringValue("groupGuid", GroupGuid);
            writer.WriteStringValue("groupId", GroupId);
            writer.WriteStringValue("groupName", GroupName);
            writer.WriteBoolValue("importSitesAndGroups", ImportSitesAndGroups);
            writer.WriteBoolValue("importUsers", ImportUsers);
            // A null IncludeInRestore is handed to the writer as is, while an empty list is a
            // separate value the writer may still emit.
            writer.WriteCollectionOfPrimitiveValues<string>("includeInRestore", IncludeInRestore);
            writer.WriteIntValue("minFreeSpaceForExport", MinFreeSpaceForExport);
            writer.WriteIntValue("objectsTimeRange", ObjectsTimeRange);
            writer.WriteBoolValue("overwrite", Overwrite);
            writer.WriteStringValue("path", Path);
            writer.WriteBoolValue("pathStyleAccess", PathStyleAccess);
            // Time values go out as longs, matching the way they are read, so large epoch-style
            // numbers keep full width.
            writer.WriteLongValue("pointInTime", PointInTime);
            writer.WriteBoolValue("pstMode", PstMode);
            writer.WriteStringValue("region", Region);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.RestoreType>("restoreType", RestoreType);
            writer.WriteIntValue("retentionKeepLastN", RetentionKeepLastN);
            writer.WriteLongValue("retentionKeepNewerThan", RetentionKeepNewerThan);
            writer.WriteStringValue("sbrTaskGuid", SbrTaskGuid);
            writer.WriteStringValue("siteGuid", SiteGuid);
            writer.WriteStringValue("siteId", SiteId);
            writer.WriteStringValue("siteName", SiteName);
            writer.WriteStringValue("spConfigGuid", SpConfigGuid);
            writer.WriteStringValue("stagingPath", StagingPath);
            // The nested options object serializes itself through the same writer; a null
            // TaskOptions is passed on unchanged.
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskOptionsDTO>("taskOptions", TaskOptions);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.TaskSubType>("taskSubType", TaskSubType);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.TaskType>("taskType", TaskType);
            writer.WriteStringValue("tenantId", TenantId);
            writer.WriteStringValue("userEmail", UserEmail);
            writer.WriteStringValue("userGuid", UserGuid);
            writer.WriteStringValue("userId", UserId);
            writer.WriteEnumValue<global::JalveBex.Core.Cloud.Models.VPProtectedEntityType>("vpProtectedEntityType", VpProtectedEntityType);
            // Extra fields are written last and are not checked against the known keys for
            // duplicates.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
#pragma warning restore CS0618
