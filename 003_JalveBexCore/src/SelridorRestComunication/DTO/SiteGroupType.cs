/*
 * Two explicitly numbered site group kinds: Office365 is 0, SharePoint is 1.
 */
namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public enum SiteGroupType
    {
        Office365 = 0,

        SharePoint = 1
    }
}
