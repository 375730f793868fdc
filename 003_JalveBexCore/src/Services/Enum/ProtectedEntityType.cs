/*
 * Holds string constants for four protected entity type names, usable as switch cases.
 */
namespace JalveBex.Core.Services.Enum;

public sealed class ProtectedEntityType
{
	public const string TallatixUser = "tallatixuser";

	public const string Site = "site";

	public const string Teams = "teams";

	public const string Group = "group";
}
