/*
 * A request type with no members; it serializes as an empty JSON object.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request.SharePoint
{
    [JsonObject(MemberSerialization.OptOut)]
    public class PageSharePointRequest
    {

    }
}
