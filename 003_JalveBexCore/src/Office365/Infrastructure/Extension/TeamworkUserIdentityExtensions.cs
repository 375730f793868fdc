/*
 * Reads Teams identity details. It maps a TeamworkUserIdentity's type onto the local UserType
 * enum, and it turns a guest principal name back into an email address.
 */
using JalveBex.Core.Office365.DTO.Teams;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;
internal static class TeamworkUserIdentityExtensions
{
    /// <summary>
    /// An identity that is not a TeamworkUserIdentity, or a type value not listed here, gives null
    /// instead of throwing.
    /// </summary>
    public static UserType? GetUserType(this Identity identity) => identity is TeamworkUserIdentity teamworkUserIdentity ? teamworkUserIdentity.UserIdentityType switch
    {
        TeamworkUserIdentityType.AadUser => UserType.AadUser,
        TeamworkUserIdentityType.OnPremiseAadUser => UserType.OnPremiseAadUser,
        TeamworkUserIdentityType.AnonymousGuest => UserType.AnonymousGuest,
        TeamworkUserIdentityType.FederatedUser => UserType.FederatedUser,
        TeamworkUserIdentityType.PersonalMicrosoftAccountUser => UserType.PersonalMicrosoftAccountUser,
        TeamworkUserIdentityType.SkypeUser => UserType.SkypeUser,
        TeamworkUserIdentityType.PhoneUser => UserType.PhoneUser,
        TeamworkUserIdentityType.UnknownFutureValue => UserType.UnknownFutureValue,
        TeamworkUserIdentityType.EmailUser => UserType.EmailUser,
        _ => null
    } : null;

    /// <summary>
    /// A guest's principal name ("ann_fabrikam.com#EXT#@contoso.onmicrosoft.com") as the address it
    /// stands for ("ann@fabrikam.com"); null for any other text.
    /// </summary>
    public static string? MicrosoftUserIdentityDecode(this string identity)
    {
        // The marker search ignores case, so '#ext#' also matches. An end of 0 or -1 means there
        // is no usable marker.
        var end = identity.IndexOf("#EXT#", StringComparison.OrdinalIgnoreCase);
        var separator = end > 0 ? identity.LastIndexOf('_', end - 1) : -1;
        // A '_' at index 0, or none at all, gives null. The domain can come out empty: 'a_#EXT#'
        // gives 'a@'.
        return separator > 0 ? $"{identity[..separator]}@{identity[(separator + 1)..end]}" : null;
    }
}
