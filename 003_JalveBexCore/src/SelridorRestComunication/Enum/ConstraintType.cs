/*
 * Constraint kinds MIN, MAX and REGEX, valued 0 to 2 by position.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum ConstraintType
    {
        MIN,
        MAX,
        REGEX
    }
}
