/*
 * Adds no members; its JSON shape comes entirely from SiteMetadata.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.SharePoint;

[JsonObject(MemberSerialization.OptOut)]
public class SiteSyncRequest : SiteMetadata
{
}
