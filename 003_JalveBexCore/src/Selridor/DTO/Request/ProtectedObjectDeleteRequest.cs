using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <exclude />
    public class ProtectedObjectDeleteRequest
    {
        /// <summary>
        ///     Pre-epoch (negative epoch timestamp) in order to support pre-epoch timestamps that may
        ///     come up with for and from historically stored file and database records. NULL is
        ///     acceptable as the last modified time for these cases as well.
        /// </summary>
        [JsonProperty("lastModified")] public long? LastModified { get; set; }
    }
}
