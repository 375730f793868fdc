/*
 * List request that adds a file type filter to the paging fields of SelridorListRequest.
 */
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class FileTypeListRequest : SelridorListRequest
    {
        [JsonProperty("fileType")]
        public FileType FileType { get; set; }
    }
}
