/*
 * Identifies a single tab by team, channel and tab id.
 */
namespace JalveBex.Core.Office365.Providers.TeamsProviders;

public class TeamsTabDeleteInformation
{
    public string IdTeam { get; set; }
    public string IdChannel { get; set; }
    public string IdTab { get; set; }
}
