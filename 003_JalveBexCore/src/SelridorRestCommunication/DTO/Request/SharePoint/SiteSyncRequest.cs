/*
 * Adds nothing to SiteMetadata; it only gives that shape a request type.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request.SharePoint
{

    [JsonObject(MemberSerialization.OptOut)]
    public class SiteSyncRequest : SiteMetadata
    {
    }
}
