/*
 * Holds SharePoint web template identifiers as string constants.
 */
namespace JalveBex.Core.Office365.DTO.Constants
{
	public sealed class SharePointWebTemplate
	{
		public const string CommunicationSite = "SITEPAGEPUBLISHING#0";
		public const string TeamSite = "STS#0";
		public const string GroupTeamSite = "GROUP";
	}
}
