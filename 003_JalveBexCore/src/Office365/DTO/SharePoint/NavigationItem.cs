/*
 * Shapes a SharePoint site's navigation for JSON. The quick launch and the top bar each hold node
 * trees, and a node's Children nest further nodes. Opt-in serialization writes only the members
 * marked JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NavigationItem
    {
        [JsonProperty]
        public string Version { set; get; }

        [JsonProperty]
        public List<NavigationNodeItem> QuickLaunch { set; get; }
        
        [JsonProperty]
        public List<NavigationNodeItem> TopNavigationBar { set; get; }
        
        [JsonProperty]
        public bool UseShared { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class NavigationNodeItem
    {
        [JsonProperty]
        public string AudienceIds { set; get; }

        [JsonProperty]
        public long Id { set; get; }

        [JsonProperty]
        public bool IsDocLib { set; get; }

        [JsonProperty]
        public bool IsExternal { set; get; }

        [JsonProperty]
        public bool IsVisible { set; get; }

        [JsonProperty]
        public int ListTemplateType { set; get; }

        [JsonProperty]
        public string Title { set; get; }

        [JsonProperty]
        public string Url { set; get; }
        
        [JsonProperty("Children")]
        public ICollection<NavigationNodeItem> Children { set; get; }

        /// <summary>
        /// It has no JsonProperty, so it is never serialized. A null Children makes the lifted
        /// comparison false, so null and empty both mean no children.
        /// </summary>
        public bool HasChildren => Children?.Count > 0;
    }
}
