/*
 * Declares the public GroupRestoreFeature class in the Office365 groups feature namespace.
 */
namespace JalveBex.Core.Office365.Features.Groups;

public class GroupRestoreFeature
{
    
}
