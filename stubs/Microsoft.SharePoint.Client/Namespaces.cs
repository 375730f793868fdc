// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
// Utilities.PrincipalType, and the namespaces that the agent's files import without using any of their types: a C#
// namespace exists only through a type, so each of those holds one internal placeholder (TenantAdministration is in
// Tenant.cs).

namespace Microsoft.SharePoint.Client.Utilities
{
    /// <summary>What a principal is (SiteUserMetadata.PrincipalType); flags.</summary>
    [Flags]
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15
    }
}

namespace Microsoft.SharePoint.Client.Publishing
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Client.Publishing.Navigation
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Client.Taxonomy
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Client.Sharing
{
    internal static class NamespacePlaceholder
    {
    }
}
