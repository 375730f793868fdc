/*
 * Lowercase string names for three kinds of protected entity.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ProtectedEntityNames
    {
        public const string TallatixUser = "tallatixuser";        
        public const string Teams = "teams";
        public const string Group = "group";
    }
}
