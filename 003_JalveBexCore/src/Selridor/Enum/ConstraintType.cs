/*
 * Constraint kinds: minimum, maximum or regular-expression match, valued 0 to 2.
 */
namespace JalveBex.Core.Selridor.Enum
{
    public enum ConstraintType
    {
        MIN,
        MAX,
        REGEX
    }
}
