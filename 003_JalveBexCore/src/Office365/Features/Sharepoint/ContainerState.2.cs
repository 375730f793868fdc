/*
 * Two container states: Deleted, and Other for every state that is not Deleted.
 */
namespace JalveBex.Core.Office365.Features.SharePoint
{
    internal enum ContainerState
    {
        Deleted,
        Other,
    }
}
