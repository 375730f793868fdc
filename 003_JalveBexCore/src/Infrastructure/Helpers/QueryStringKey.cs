/*
 * Query string parameter names. Members are lower camel case, so ToString gives the exact
 * spelling; for example, QueryStringKey.pageSize.ToString() returns "pageSize".
 */
namespace JalveBex.Core.Infrastructure.Helpers
{
    /// <summary>
    /// Values run from 0 to 26 without gaps.
    /// </summary>
    public enum QueryStringKey
    {
        history = 0,
        metadata = 1,
        thumbnail = 2,
        includesubdirs = 3,
        deviceguid = 4,
        preview = 5,
        pointInTime = 6,
        shareGuid = 7,
        mySelridorUserGuid = 8,
        sortBy = 9,
        noContent = 10,
        from = 11,
        user = 12,
        share = 13,
        device = 14,
        tags = 15,
        organization = 16,
        externalSourceId = 17,
        type = 18,
        hidden = 19,
        page = 20,
        size = 21,
        fields = 22,
        deleted = 23,
        filterObjects = 24,
        pageSize = 25,
        pageNumber = 26
    }
}
