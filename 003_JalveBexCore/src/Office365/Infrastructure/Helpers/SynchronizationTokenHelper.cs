using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Helpers;

/// <summary>
/// Reads the token to continue from out of a Graph page: the delta token of its deltaLink on the
/// last page of a delta query, else the skip token of its nextLink.
/// </summary>
public static class SynchronizationTokenHelper
{
    private const string DeltaLinkKey = "@odata.deltaLink";
    private const string NextLinkKey = "@odata.nextLink";

    public static bool TrySetToken<T>(this ICollectionPage<T> page, out SynchronizationToken token)
    {
        token = null;
        if (page?.AdditionalData == null)
        {
            return false;
        }

        if (page.AdditionalData.TryGetValue(DeltaLinkKey, out var deltaLink) && deltaLink != null)
        {
            token = new SynchronizationToken { DeltaToken = GetTokenOfLink(deltaLink.ToString()) };
        }
        else if (page.AdditionalData.TryGetValue(NextLinkKey, out var nextLink) && nextLink != null)
        {
            token = new SynchronizationToken { SkipToken = GetTokenOfLink(nextLink.ToString()) };
        }

        return token != null;
    }

    /// <summary>
    /// The value of the link's token, $deltatoken or $skiptoken parameter; the whole link when it
    /// has none.
    /// </summary>
    public static string GetTokenOfLink(string link)
    {
        var queryStart = link.IndexOf('?');
        if (queryStart < 0)
        {
            return link;
        }

        foreach (var parameter in link[(queryStart + 1)..].Split('&'))
        {
            var parts = parameter.Split('=', 2);
            if (parts.Length == 2 && (parts[0] == "token" || parts[0] == "$deltatoken" || parts[0] == "$skiptoken"))
            {
                return Uri.UnescapeDataString(parts[1]);
            }
        }

        return link;
    }
}
