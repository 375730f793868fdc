/*
 * Declares no members, so it serializes as an empty JSON object.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.SharePoint;

[JsonObject(MemberSerialization.OptOut)]
public class PageSharePointRequest
{
}
