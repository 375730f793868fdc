/*
 * Collects the items of a site operation with success and failure counts; zero failures means
 * fully successful.
 */
namespace JalveBex.Core.DTO.SharePoint;

public class SharePointSiteResult<T>
{
    public SharePointSiteResult() => Items = [];

    public bool IsFullySuccessful => Failed == 0;

    public List<T> Items { get; }

    public int Success { get; set; }

    public int Failed { get; set; }
}
