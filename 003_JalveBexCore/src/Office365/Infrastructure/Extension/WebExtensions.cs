/*
 * Reads group-related settings from a SharePoint Web's property bag and sorts web template names
 * into SharePointSiteType values. Contains and GetValue look up AllProperties field values, so
 * AllProperties must be loaded on the Web before the property helpers run.
 */
using JalveBex.Core.Office365.Providers;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class WebExtensions
{ 
    private const string GroupType = "GroupType";
    private const string GroupAlias = "GroupAlias";
    
    public static bool IsPublic(this Microsoft.SharePoint.Client.Web web)
    {
        // A missing GroupType key counts as not public. The value must equal 'Public' exactly, so
        // 'public' or 'Private' give false.
        if(web.Contains(GroupType))
        {
            // Microsoft.Online.SharePoint.CoreSPTeam.GroupType
            // Possible values: private, public
            return web.GetValue(GroupType)?.ToString() == "Public";
        }        
        return false;
    }

    /// <summary>
    /// Alias of Microsoft 365 group.
    /// Alias should be same as mail alias of Microsoft 365 group.
    /// </summary>
    /// <param name="web"></param>
    /// <returns>Alias or string.Empty if alias could not be obtained.</returns>
    public static string GetGroupAlias(this Microsoft.SharePoint.Client.Web web)
    {
        if (!web.Contains(GroupAlias))
        {
            return string.Empty;
        }

        // A key that is present with a null value gives null, while a missing key gives an empty
        // string.
        return web.GetValue(GroupAlias)?.ToString();
    }

    /// <summary>
    /// Describes WebTemplate to Job SharePointSiteType type.
    /// </summary>
    internal static SharePointSiteType GetSiteType(this Microsoft.SharePoint.Client.Web web) => web.WebTemplate.GetSiteType();

    public static SharePointSiteType GetSiteType(this string webTemplate)
    {
        // Both null and empty templates throw ArgumentNullException.
        if (string.IsNullOrEmpty(webTemplate))
        {
            throw new ArgumentNullException(nameof(webTemplate));
        }

        // The checks run in order, match substrings and respect case, so the first hit wins.
        // 'SITEPAGEPUBLISHING#0' gives CommunicationSite, 'GROUP#0' gives TeamGroup, 'STS#3' gives
        // TeamNoGroup, and 'sts#0' gives Other.
        if (webTemplate.Contains("SITEPAGEPUBLISHING"))
        {
            return SharePointSiteType.CommunicationSite;
        }

        // A template that contains both 'GROUP' and 'STS' is classed as TeamGroup, because this
        // check comes first.
        if (webTemplate.Contains("GROUP"))
        {
            return SharePointSiteType.TeamGroup;
        }

        if (webTemplate.Contains("STS"))
        {
            return SharePointSiteType.TeamNoGroup;
        }

        return SharePointSiteType.Other;
    }

    private static bool Contains(this Microsoft.SharePoint.Client.Web web, string key)
    {
        return web.AllProperties.FieldValues.ContainsKey(key);
    }

    /// <summary>
    /// The dictionary indexer throws when the key is absent, so callers check Contains first.
    /// </summary>
    private static object GetValue(this Microsoft.SharePoint.Client.Web web, string key)
    {
        return web.AllProperties.FieldValues[key];
    }
}
