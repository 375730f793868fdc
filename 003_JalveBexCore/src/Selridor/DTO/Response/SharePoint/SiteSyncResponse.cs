/*
 * Response type that adds no members of its own to SiteMetadata.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response.SharePoint
{

	[JsonObject(MemberSerialization.OptIn)]
    public sealed class SiteSyncResponse : SiteMetadata
	{
	}
}
