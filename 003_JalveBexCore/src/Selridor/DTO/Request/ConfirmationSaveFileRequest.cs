using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API. The purpose is for the
    ///     <u>JALVEBEX</u> to be able to instruct Selridor to clean up any temporary storage created
    ///     for ProtectedObjects in circumstances where the JALVEBEX is unable to successfully
    ///     upload the data to Selridor. ProtectedObject version not created due to failed upload.
    /// </summary>
    /// <seealso cref="ProtectedObjectRequest" />
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfirmationSaveFileRequest
    {
        /// <summary>
        /// All fields are set here; only FileSize can change afterwards.
        /// </summary>
        public ConfirmationSaveFileRequest(bool isSuccess, string? protectedObjectGuid,
            string? protectedObjectVersionGuid, long fileSize)
        {
            IsSuccess = isSuccess;
            ProtectedObjectGuid = protectedObjectGuid;
            ProtectedObjectVersionGuid = protectedObjectVersionGuid;
            FileSize = fileSize;
        }

        /// <summary>
        /// Required.Always means serialization throws if success is missing; as a non-nullable bool
        /// it is always written.
        /// </summary>
        [JsonProperty(PropertyName = "success", Required = Required.Always)]
        public bool IsSuccess { get; }

        /// <summary>
        ///     GUID of the <see cref="T:JalveBex.Core.DTO.ProtectedObjectListRecord" /> that was not
        ///     successfully uploaded, if a new temporary copy was created for a new
        ///     <see cref="T:JalveBex.Core.DTO.ProtectedObjectVersionListRecord" />.
        /// </summary>
        [JsonProperty(PropertyName = "poGuid")]
        public string? ProtectedObjectGuid { get; }

        /// <summary>
        ///     GUID of the <see cref="T:JalveBex.Core.DTO.ProtectedObjectVersionListRecord" /> that was not
        ///     successfully uploaded, if a new temporary copy was created for a new
        ///     <see cref="T:JalveBex.Core.DTO.ProtectedObjectVersionListRecord" />.
        /// </summary>
        [JsonProperty(PropertyName = "povGuid")]
        public string? ProtectedObjectVersionGuid { get; }
        
        /// <summary>
        /// Unlike the other members this has a public setter, so the size can be adjusted after
        /// construction.
        /// </summary>
        [JsonProperty(PropertyName = "fileSize")]
        public long FileSize { get; set; }
    }
}
