/*
 * Values needed to add a tab to one channel of a team: its name, entity id and URLs.
 */
namespace JalveBex.Core.Office365.Providers.TeamsProviders;

public sealed class TeamsTabCreationInformation
{
    public string IdTeam { get; set; }
    public string IdChannel { get; set; }
    public string DisplayName { get; set; }
    public string EntityId { get; set; }
    public string ContentUrl { get; set; }
    public string WebsiteUrl { get; set; }
    public string RemoveUrl { get; set; }
}
