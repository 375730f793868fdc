/*
 * Paged list request (limit, offset, user guid) narrowed to a single FileType.
 */
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
	public class FileTypeListRequest : SelridorListRequest
	{
        [JsonProperty("fileType")]
        public FileType FileType { get; set; }
    }
}
