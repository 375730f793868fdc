// Replacement for PnP.Framework / OfficeDevPnP.Core / PnP.Core (not served here): only the members the agent calls, written from its callers.
// The site designs that the agent's metadata DTOs hold, and the PnP.Core namespaces that its files import without using
// any of their types: a C# namespace exists only through a type, so each of those holds one internal placeholder.

namespace PnP.Framework.Sites
{
    /// <summary>The design of a communication site (Selridor/DTO/SiteMetadata.SiteDesign). The agent names no value;
    /// these are the designs a communication site is created with.</summary>
    public enum CommunicationSiteDesign
    {
        Topic = 0,
        Showcase = 1,
        Blank = 2
    }
}

namespace OfficeDevPnP.Core.Sites
{
    /// <summary>The design of a communication site (Office365/DTO/SharePoint/SiteMetadata and
    /// SharePointSiteDetails.SiteDesign), as in <see cref="PnP.Framework.Sites.CommunicationSiteDesign"/>.</summary>
    public enum CommunicationSiteDesign
    {
        Topic = 0,
        Showcase = 1,
        Blank = 2
    }
}

namespace PnP.Core.Services
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace PnP.Core.Model.Security
{
    internal static class NamespacePlaceholder
    {
    }
}
