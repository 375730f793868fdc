/*
 * Status text, Recycled, marking a deleted site.
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal static class DeletedSiteStatus
{
    public const string Recycled = "Recycled";
}
