/*
 * Settings change request for one team; each nullable field can be left unset, and the Giphy
 * rating uses the Microsoft Graph enum.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers.TeamsProviders;

public sealed class TeamUpdateInformation
{
    public string IdTeam { get; set; }
    public bool? AllowCreateUpdateChannels { get; set; }
    public bool? AllowUserEditMessages { get; set; }
    public bool? AllowUserDeleteMessages { get; set; }
    public bool? AllowGiphy { get; set; }
    public GiphyRatingType? GiphyRating { get; set; }
}
