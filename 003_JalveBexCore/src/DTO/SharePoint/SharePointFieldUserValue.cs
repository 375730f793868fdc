/*
 * Holds a SharePoint user field value: numeric lookup id, display value and email.
 */
namespace JalveBex.Core.DTO.SharePoint;

public class SharePointFieldUserValue
{
    public int LookupId { get; set; }

    public required string LookupValue { get; set; }

    public required string Email { get; set; }
}
