/*
 * Mailbox user kinds with explicit values; UNKNOWN is 0, the default.
 */
namespace JalveBex.Core.Office365.DTO.Graph;

public enum UserPurpose
{
    UNKNOWN = 0,
    USER = 1,
    LINKED = 2,
    SHARED = 3,
    ROOM = 4,
    EQUIPMENT = 5,
    OTHERS = 6
}
