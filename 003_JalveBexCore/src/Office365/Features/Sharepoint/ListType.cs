/*
 * List kinds: a list item (0) or a whole list (1).
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal enum ListType
{
    SHAREPOINT_LIST_ITEM,
    SHAREPOINT_LIST
}
