/*
 * Converts Teams chat members in both directions, between the Graph ConversationMember subclasses
 * and the stored TeamsChatMember record. ToTeamsChatMember takes the fields that fit each of five
 * member kinds and tags the record with a MemberTypes value. ToConversationMember switches on that
 * tag to rebuild the matching Graph type. Any other subclass or tag throws NotSupportedException,
 * so both methods must be extended together when a kind is added.
 */
using static JalveBex.Core.Office365.DTO.SelridorRest.Teams.TeamsChatMetadata;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

internal static class TeamsChatMemberExtensions
{
    /// <summary>
    /// The match is on the runtime type. Roles must be non-null for every kind, because ToList is
    /// called on it.
    /// </summary>
    public static TeamsChatMember ToTeamsChatMember(this ConversationMember conversationMember) =>
        conversationMember switch
        {
            AadUserConversationMember aad => new TeamsChatMember
            {
                Id = aad.Id,
                Roles = aad.Roles.ToList(),
                MemberType = MemberTypes.Aad,
                IdUser = aad.UserId,
                Email = aad.Email
            },
            AnonymousGuestConversationMember anonymousGuest => new TeamsChatMember
            {
                Id = anonymousGuest.Id,
                Roles = anonymousGuest.Roles.ToList(),
                MemberType = MemberTypes.AnonymousGuest,
                AnonymousGuestId = anonymousGuest.AnonymousGuestId
            },
            MicrosoftAccountUserConversationMember microsoft => new TeamsChatMember
            {
                Id = microsoft.Id,
                Roles = microsoft.Roles.ToList(),
                MemberType = MemberTypes.Microsoft,
                IdUser = microsoft.UserId
            },
            SkypeForBusinessUserConversationMember skypeForBusiness => new TeamsChatMember
            {
                Id = skypeForBusiness.Id,
                Roles = skypeForBusiness.Roles.ToList(),
                MemberType = MemberTypes.SkypeForBusiness,
                IdUser = skypeForBusiness.UserId,
                TenantId = skypeForBusiness.TenantId
            },
            SkypeUserConversationMember skype => new TeamsChatMember
            {
                Id = skype.Id,
                Roles = skype.Roles.ToList(),
                MemberType = MemberTypes.Skype,
                SkypeId = skype.SkypeId
            },
            _ => throw new NotSupportedException($"Type '{conversationMember.GetType()}' is not supported")
        };

    /// <summary>
    /// Each case fills exactly the fields that ToTeamsChatMember stored for that kind, so a round
    /// trip keeps them.
    /// </summary>
    public static ConversationMember ToConversationMember(this TeamsChatMember teamsChatMember) => teamsChatMember.MemberType switch
    {
        MemberTypes.Aad => new AadUserConversationMember
        {
            Roles = teamsChatMember.Roles,
            AdditionalData = new Dictionary<string, object>
            {
                {"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{teamsChatMember.IdUser}')"}
            }
        },
        MemberTypes.AnonymousGuest => new AnonymousGuestConversationMember
        {
            Id = teamsChatMember.Id,
            Roles = teamsChatMember.Roles,
            AnonymousGuestId = teamsChatMember.AnonymousGuestId
        },
        MemberTypes.Microsoft => new MicrosoftAccountUserConversationMember
        {
            Id = teamsChatMember.Id,
            Roles = teamsChatMember.Roles,
            UserId = teamsChatMember.IdUser
        },
        MemberTypes.SkypeForBusiness => new SkypeForBusinessUserConversationMember
        {
            Id = teamsChatMember.Id,
            Roles = teamsChatMember.Roles,
            TenantId = teamsChatMember.TenantId,
            UserId = teamsChatMember.IdUser
        },
        MemberTypes.Skype => new SkypeUserConversationMember
        {
            Id = teamsChatMember.Id,
            Roles = teamsChatMember.Roles,
            SkypeId = teamsChatMember.SkypeId
        },
        _ => throw new NotSupportedException($"Type '{teamsChatMember.MemberType}' is not supported")
    };
}
