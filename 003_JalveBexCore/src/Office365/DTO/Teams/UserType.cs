/*
 * Teams user kinds with explicit values 0 to 8; EmailUser is 8, placed after UnknownFutureValue,
 * which is 7.
 */
namespace JalveBex.Core.Office365.DTO.Teams;

public enum UserType
{
    AadUser = 0,
    AnonymousGuest = 1,
    FederatedUser = 2,
    OnPremiseAadUser = 3,
    PersonalMicrosoftAccountUser = 4,
    PhoneUser = 5,
    SkypeUser = 6,
    UnknownFutureValue = 7,
    EmailUser = 8
}
