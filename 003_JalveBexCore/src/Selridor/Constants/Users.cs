/*
 * Shared string constants for the "children" and "root-directory" values.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class Users
{
    public static readonly string Children = "children";
    public static readonly string RootDirectory = "root-directory";
}
