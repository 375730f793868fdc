/*
 * Constraint kinds: minimum, maximum, or a regular-expression match.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum ConstraintType
    {
        MIN,
        MAX,
        REGEX
    }
}
