/*
 * Adds nothing to SiteMetadata; it gives sync replies their own sealed type.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response.SharePoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SiteSyncResponse: SiteMetadata
    {
    }
}
