/*
 * Change kinds as bit flags, so one value can carry several changes; for example Add | Delete is 1
 * | 8 = 9.
 */
namespace JalveBex.Core.Office365.Enums;

[Flags]
public enum Office365ChangeType
{
    /// <summary>
    /// Unknown is -1, which sets every bit, so a bitwise test against Unknown also passes for every
    /// other flag.
    /// </summary>
    Unknown = -1,
    None = 0,
    Add = 1 << 0,
    Update = 1 << 1,
    Move = 1 << 2,
    Delete = 1 << 3,
    Rename = 1 << 4,
    Undelete = 1 << 5,
    ReAdd = 1 << 6,
    ReUpdate = 1 << 7,
    ReMove = 1 << 8,
    ReDelete = 1 << 9,
    ReRename = 1 << 10,
    ReUndelete = 1 << 11,
    Restore = 1 << 12,
    ReRestore = 1 << 13,
    /// <summary>
    /// Ignore is 1 &lt;&lt; 14 = 16384, the highest bit used.
    /// </summary>
    Ignore = 1 << 14
}
